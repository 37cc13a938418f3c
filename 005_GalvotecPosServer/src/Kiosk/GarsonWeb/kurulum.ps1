# Kiosk installer for the current Windows user (no administrator rights): writes the app's package
# files and the root files, stores the till's addresses and certificate pin, applies the browser
# policy, and creates the desktop shortcut and the Programs and Features entry. Exits 2 on failure.
$ErrorActionPreference = 'Stop'
$Hosts = @(__LOKMO_HOSTS__)
$Port = __LOKMO_PORT__
$Spki = '__LOKMO_SPKI__'
$App = '__LOKMO_APP__'
$Icon = '__LOKMO_ICON__'
$Version = '__LOKMO_VERSION__'
$Packages = @{
__LOKMO_KIOSK_PAKETLERI__
}
$RootFiles = @{
__LOKMO_KOK_DOSYALAR__
}
try {
    $root = Join-Path $env:LOCALAPPDATA 'Galvotec\Kiosk'
    $tls = @($Packages.Values)[0].Dosyalar['kasatls.cs']
    Add-Type -TypeDefinition ([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($tls)).TrimStart([char]0xFEFF))
    if ($Spki -eq '') {
        $found = Find-Till (Read-Host 'Kasada "@LOKMO_EKLE@" ekranindaki kurulum kodu') $Port
        $Hosts = $found.Hosts; $Spki = $found.Spki; $App = $found.App
    }
    # TLS check: at least one of the till's addresses must answer with the pinned certificate.
    $pinned = @($Hosts | Where-Object { try { [KasaTls]::ServerSpki($_, $Port) -eq $Spki } catch { $false } })
    if ($pinned.Count -eq 0) { throw 'Kasaya ulasilamadi ya da kasanin sertifikasi tutmuyor.' }

    $dir = Join-Path $root $App
    New-Item $dir -ItemType Directory -Force | Out-Null
    foreach ($f in $Packages[$App].Dosyalar.GetEnumerator()) { [IO.File]::WriteAllBytes((Join-Path $dir $f.Key), [Convert]::FromBase64String($f.Value)) }
    foreach ($f in $RootFiles.GetEnumerator()) { [IO.File]::WriteAllBytes((Join-Path $root $f.Key), [Convert]::FromBase64String($f.Value)) }
    $list = ($Hosts | ForEach-Object { "'$_'" }) -join ','
    [IO.File]::WriteAllText((Join-Path $dir 'ayar.ps1'), "`$Hosts = @($list)`r`n`$Port = $Port`r`n`$Spki = '$Spki'`r`n`$App = '$App'`r`n")
    $iconPath = Join-Path $dir 'simge.ico'
    if ($Icon) { [IO.File]::WriteAllBytes($iconPath, [Convert]::FromBase64String($Icon)) }

    & powershell.exe -NoProfile -ExecutionPolicy Bypass -File (Join-Path $dir 'ilke.ps1')

    $link = (New-Object -ComObject WScript.Shell).CreateShortcut((Join-Path ([Environment]::GetFolderPath('Desktop')) "$App.lnk"))
    $link.TargetPath = 'wscript.exe'
    $link.Arguments = "`"$root\baslat.vbs`" $App"
    if ($Icon) { $link.IconLocation = $iconPath }
    $link.Save()

    $entry = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\GalvotecKiosk'
    New-Item $entry -Force | Out-Null
    Set-ItemProperty $entry DisplayName "$App kiosku"
    Set-ItemProperty $entry DisplayVersion $Version
    Set-ItemProperty $entry UninstallString "wscript.exe `"$root\kaldir.vbs`""
    Write-Host "$App kuruldu; masaustundeki kisayolla baslatin."
    exit 0
} catch {
    Write-Host ('Kurulum yapilamadi: ' + $_.Exception.Message)
    exit 2
}
