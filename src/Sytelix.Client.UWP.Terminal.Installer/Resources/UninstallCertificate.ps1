# Removes the certificate that signed the Terminal package from LocalMachine\TrustedPeople.
# Runs elevated. Exit codes: 0 done, 1 may be repeated.
param(
    [string]$PackageFolder = 'AppxInstaller'
)

Write-Output 'StepCaption|Removing the package certificate'
$package = Get-ChildItem -Path (Join-Path $PSScriptRoot $PackageFolder) -Recurse -Include *.msix, *.appx, *.msixbundle, *.appxbundle | Select-Object -First 1
$certificate = if ($package) { (Get-AuthenticodeSignature -FilePath $package.FullName).SignerCertificate }
if (-not $certificate) {
    Write-Output 'StepDetailCaption|No package certificate to remove'
    exit 0
}
try {
    $store = New-Object System.Security.Cryptography.X509Certificates.X509Store('TrustedPeople', 'LocalMachine')
    $store.Open('ReadWrite')
    $store.Certificates.Find('FindByThumbprint', $certificate.Thumbprint, $false) | ForEach-Object { $store.Remove($_) }
    $store.Close()
}
catch {
    Write-Output ('StepDetailCaption|' + $_.Exception.Message)
    exit 1
}
exit 0
