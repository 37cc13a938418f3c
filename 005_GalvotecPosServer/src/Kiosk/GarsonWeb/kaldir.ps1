# @LOKMO_UYGULAMA@ uninstall: closes its watchdog and browser, removes the browser policy and the
# desktop shortcut, then the app's folder.
$dir = Split-Path -Parent $MyInvocation.MyCommand.Path
Get-WmiObject Win32_Process | Where-Object { $_.ProcessId -ne $PID -and $_.CommandLine -like "*$dir*" } | ForEach-Object { [void]$_.Terminate() }
& powershell.exe -NoProfile -ExecutionPolicy Bypass -File (Join-Path $dir 'ilke.ps1') -Remove
$link = Join-Path ([Environment]::GetFolderPath('Desktop')) '@LOKMO_UYGULAMA@.lnk'
if (Test-Path $link) { Remove-Item $link }
Set-Location $env:TEMP
Remove-Item $dir -Recurse -Force -ErrorAction SilentlyContinue
