# Uninstall from Programs and Features (through kaldir.vbs): runs each installed app's kaldir.ps1,
# then removes the uninstall entry and the root folder.
$root = Split-Path -Parent $MyInvocation.MyCommand.Path
Get-ChildItem $root | Where-Object { $_.PSIsContainer -and (Test-Path (Join-Path $_.FullName 'kaldir.ps1')) } |
    ForEach-Object { & powershell.exe -NoProfile -ExecutionPolicy Bypass -File (Join-Path $_.FullName 'kaldir.ps1') }
Remove-Item 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\GalvotecKiosk' -Recurse -ErrorAction SilentlyContinue
Set-Location $env:TEMP
Remove-Item $root -Recurse -Force -ErrorAction SilentlyContinue
