# Kiosk update: reads the signed manifest from the till over TLS pinned to the stored certificate,
# checks its signature, and downloads each file whose SHA-256 differs, checking it before writing.
# When the till can't be reached, the files already here are kept.
$ErrorActionPreference = 'Stop'
$dir = Split-Path -Parent $MyInvocation.MyCommand.Path
. (Join-Path $dir 'ayar.ps1')
Add-Type -TypeDefinition ([IO.File]::ReadAllText((Join-Path $dir 'kasatls.cs')))
$sha = [Security.Cryptography.SHA256]::Create()
function Get-Sha([byte[]]$Bytes) { -join ($sha.ComputeHash($Bytes) | ForEach-Object { $_.ToString('x2') }) }

foreach ($h in $Hosts) {
    $base = 'https://{0}:{1}/{2}' -f $h, $Port, $App.ToLower()
    try { $manifest = [KasaTls]::Get("$base/kiosk/manifest", $Spki) } catch { continue }
    $key = [Security.Cryptography.X509Certificates.ECDsaCertificateExtensions]::GetECDsaPublicKey($manifest.Sertifika)
    if (-not $key.VerifyData($manifest.Govde, [Convert]::FromBase64String($manifest.Imza), [Security.Cryptography.HashAlgorithmName]::SHA256)) { exit 1 }
    $json = [Text.Encoding]::UTF8.GetString($manifest.Govde)
    foreach ($m in [regex]::Matches($json, '"name":"([^"]+)","sha256":"([0-9a-f]+)"')) {
        $name = $m.Groups[1].Value; $want = $m.Groups[2].Value
        $path = Join-Path $dir $name
        if ((Test-Path $path) -and (Get-Sha ([IO.File]::ReadAllBytes($path))) -eq $want) { continue }
        $body = [KasaTls]::Get("$base/kiosk/dosya/$name", $Spki).Govde
        if ((Get-Sha $body) -ne $want) { exit 1 }
        [IO.File]::WriteAllBytes($path, $body)
    }
    exit 0
}
exit 0
