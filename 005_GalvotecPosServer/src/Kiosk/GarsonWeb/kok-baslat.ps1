# Started by the desktop shortcut (through baslat.vbs) with the app's name: updates the app from
# the till, then runs its watchdog.
param([string]$App)
$dir = Join-Path (Split-Path -Parent $MyInvocation.MyCommand.Path) $App
& powershell.exe -NoProfile -ExecutionPolicy Bypass -File (Join-Path $dir 'guncelle.ps1')
& powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File (Join-Path $dir 'bekci.ps1')
