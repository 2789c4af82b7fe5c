# The finish options: a desktop shortcut to the Terminal app and starting it after the installation;
# when uninstalling, the shortcut is removed.
param(
    [bool]$CreateShortcut = $false,
    [bool]$RunAppx = $false,
    [bool]$Uninstaller = $false
)

$appId = 'shell:AppsFolder\B158BDD8.SytelixTerminal_kaaqb1ec1n05t!App'
$shortcutPath = Join-Path ([Environment]::GetFolderPath('Desktop')) 'Sytelix Terminal.lnk'

if ($Uninstaller) {
    if (Test-Path $shortcutPath) {
        Remove-Item $shortcutPath -Force
    }
    exit 0
}
if ($CreateShortcut) {
    $shortcut = (New-Object -ComObject WScript.Shell).CreateShortcut($shortcutPath)
    $shortcut.TargetPath = Join-Path $env:windir 'explorer.exe'
    $shortcut.Arguments = $appId
    $shortcut.Save()
}
if ($RunAppx) {
    Start-Process -FilePath (Join-Path $env:windir 'explorer.exe') -ArgumentList $appId
}
exit 0
