# Trusts the certificate that signed the Terminal package for every user of this computer
# (LocalMachine\TrustedPeople). Runs elevated. Exit codes: 0 done, 1 may be repeated, 2 failed.
param(
    [string]$PackageFolder = 'AppxInstaller'
)

Write-Output 'StepCaption|Installing the package certificate'
$package = Get-ChildItem -Path (Join-Path $PSScriptRoot $PackageFolder) -Recurse -Include *.msix, *.appx, *.msixbundle, *.appxbundle | Select-Object -First 1
if (-not $package) {
    Write-Output 'StepDetailCaption|The app package was not found'
    exit 2
}
$certificate = (Get-AuthenticodeSignature -FilePath $package.FullName).SignerCertificate
if (-not $certificate) {
    Write-Output 'StepDetailCaption|The app package is not signed'
    exit 2
}
Write-Output ('StepDetailCaption|' + $certificate.Subject)
try {
    $store = New-Object System.Security.Cryptography.X509Certificates.X509Store('TrustedPeople', 'LocalMachine')
    $store.Open('ReadWrite')
    $store.Add($certificate)
    $store.Close()
}
catch {
    Write-Output ('StepDetailCaption|' + $_.Exception.Message)
    exit 1
}
exit 0
