# Installs the Terminal app for the signed-in user from the unpacked package folder.
# Exit codes: 0 done, 1 may be repeated, 2 failed.
param(
    [string]$PackageFolder = 'AppxInstaller',
    [string]$PackageFamilyName
)

Write-Output 'StepCaption|Installing Sytelix Terminal'
$folder = Join-Path $PSScriptRoot $PackageFolder
$package = Get-ChildItem -Path $folder -Recurse -Include *.msix, *.appx, *.msixbundle, *.appxbundle | Select-Object -First 1
if (-not $package) {
    Write-Output 'StepDetailCaption|The app package was not found'
    exit 2
}
$dependencies = @(Get-ChildItem -Path (Join-Path $folder 'Dependencies') -Recurse -Include *.msix, *.appx -ErrorAction SilentlyContinue | ForEach-Object { $_.FullName })
Write-Output ('StepDetailCaption|' + $package.Name)
try {
    if ($dependencies.Count -gt 0) {
        Add-AppxPackage -Path $package.FullName -DependencyPath $dependencies -ForceApplicationShutdown -ErrorAction Stop
    }
    else {
        Add-AppxPackage -Path $package.FullName -ForceApplicationShutdown -ErrorAction Stop
    }
}
catch {
    Write-Output ('StepDetailCaption|' + $_.Exception.Message)
    exit 1
}
exit 0
