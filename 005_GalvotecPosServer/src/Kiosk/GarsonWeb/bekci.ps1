# @LOKMO_UYGULAMA@ watchdog: keeps Chrome open in app mode on the wait page, which moves on to the
# till's address once it answers, and restarts it when it is closed. The web app asks to close,
# to uninstall or reports an invalid setup code through its window title.
$dir = Split-Path -Parent $MyInvocation.MyCommand.Path
. (Join-Path $dir 'ayar.ps1')
$chrome = @("$env:ProgramFiles\Google\Chrome\Application\chrome.exe",
    "${env:ProgramFiles(x86)}\Google\Chrome\Application\chrome.exe",
    "$env:LOCALAPPDATA\Google\Chrome\Application\chrome.exe") | Where-Object { Test-Path $_ } | Select-Object -First 1
$shell = New-Object -ComObject WScript.Shell
if (-not $chrome) { [void]$shell.Popup('Google Chrome bulunamadi.', 0, '@LOKMO_UYGULAMA@', 16); exit 2 }
$userData = Join-Path $dir 'profil'
$wait = 'file:///' + (Join-Path $dir 'bekle.html').Replace('\', '/') + '?h=' + ($Hosts -join ',') + '&p=' + $Port + '&a=' + $App.ToLower()
$arguments = "--app=`"$wait`" --user-data-dir=`"$userData`" --ignore-certificate-errors-spki-list=$Spki --no-first-run --start-fullscreen"

function Get-Browser { @(Get-WmiObject Win32_Process -Filter "Name='chrome.exe'" | Where-Object { $_.CommandLine -like "*$userData*" }) }
function Stop-Browser { Get-Browser | ForEach-Object { [void]$_.Terminate() } }

while ($true) {
    $titles = @(Get-Process chrome -ErrorAction SilentlyContinue | ForEach-Object { $_.MainWindowTitle })
    if ($titles -contains '__LOKMO_EXIT_TITLE__') { Stop-Browser; exit 0 }
    if ($titles -contains '__LOKMO_UNINSTALL_TITLE__') {
        Stop-Browser
        Start-Process powershell.exe ('-NoProfile -ExecutionPolicy Bypass -File "' + (Join-Path (Split-Path -Parent $dir) 'kaldir.ps1') + '"')
        exit 0
    }
    if ($titles -contains '__LOKMO_INVALID_TITLE__') {
        Stop-Browser
        [void]$shell.Popup('Kurulum kodu gecersiz; kasada "@LOKMO_EKLE@" ile yeni kod alip kurulumu yeniden yapin.', 0, '@LOKMO_UYGULAMA@', 48)
        exit 1
    }
    if ((Get-Browser).Count -eq 0) { Start-Process $chrome $arguments }
    Start-Sleep -Seconds 2
}
