# Setup-code step of the general package: the till shows a 16-character code under "@LOKMO_EKLE@".
# The code carries the till's last address octet, a nonce (its lowest bit names the app) and a
# proof made from the nonce and the till certificate's SPKI. The till is looked for on this
# computer's networks, its certificate checked against the proof, and the code confirmed by it.
function Read-SetupCode([string]$Code) {
    $alphabet = '0123456789ABCDEFGHJKMNPQRSTVWXYZ'
    $bits = ''
    foreach ($c in $Code.ToUpper().Replace('I', '1').Replace('L', '1').Replace('O', '0').ToCharArray()) {
        if ($c -eq '-' -or $c -eq ' ') { continue }
        $v = $alphabet.IndexOf($c)
        if ($v -lt 0) { return $null }
        $bits += [Convert]::ToString($v, 2).PadLeft(5, '0')
    }
    if ($bits.Length -ne 80) { return $null }
    $b = 0..9 | ForEach-Object { [Convert]::ToByte($bits.Substring($_ * 8, 8), 2) }
    return @{ Octet = $b[0]; Nonce = [int]$b[1] * 256 + $b[2]; Proof = ($b[3..9] -join ',') }
}

function Find-Till([string]$Code, [int]$Port) {
    $k = Read-SetupCode $Code
    if (-not $k) { throw 'Kurulum kodu okunamadi.' }
    $sha = [Security.Cryptography.SHA256]::Create()
    $candidates = [Net.Dns]::GetHostAddresses([Net.Dns]::GetHostName()) |
        Where-Object { $_.AddressFamily -eq 'InterNetwork' } |
        ForEach-Object { $p = $_.GetAddressBytes(); '{0}.{1}.{2}.{3}' -f $p[0], $p[1], $p[2], $k.Octet }
    foreach ($h in $candidates) {
        try { $spki = [KasaTls]::ServerSpki($h, $Port) } catch { continue }
        $proof = $sha.ComputeHash([Text.Encoding]::ASCII.GetBytes(('lokmo-garson-kurulum-v1|{0:x4}|{1}' -f $k.Nonce, $spki)))[0..6]
        if (($proof -join ',') -ne $k.Proof) { continue }
        $app = @('Garson', 'Kasa')[$k.Nonce % 2]
        [void][KasaTls]::Get(('https://{0}:{1}/{2}/kurulum-onay.png?n={3:x4}' -f $h, $Port, $app.ToLower(), $k.Nonce), $spki)
        return @{ Hosts = @($h); Spki = $spki; App = $app }
    }
    throw 'Kasa bulunamadi: kod ve ag baglantisini denetleyin.'
}
