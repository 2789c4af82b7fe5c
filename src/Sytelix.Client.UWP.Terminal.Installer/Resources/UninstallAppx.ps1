# Removes the Terminal app of the signed-in user. Exit codes: 0 done, 1 may be repeated.
param(
    [string]$PackageFolder = 'AppxInstaller',
    [string]$PackageFamilyName
)

Write-Output 'StepCaption|Removing Sytelix Terminal'
try {
    Get-AppxPackage | Where-Object { $_.PackageFamilyName -eq $PackageFamilyName } | ForEach-Object {
        Write-Output ('StepDetailCaption|' + $_.PackageFullName)
        Remove-AppxPackage -Package $_.PackageFullName -ErrorAction Stop
    }
}
catch {
    Write-Output ('StepDetailCaption|' + $_.Exception.Message)
    exit 1
}
exit 0
