# Browser policy for this Windows user: Chrome opens only the till's addresses and the local wait
# page. With -Remove the policy is taken away again.
param([switch]$Remove)
$dir = Split-Path -Parent $MyInvocation.MyCommand.Path
. (Join-Path $dir 'ayar.ps1')
$policy = 'HKCU:\Software\Policies\Google\Chrome'
foreach ($k in 'URLBlocklist', 'URLAllowlist') { if (Test-Path "$policy\$k") { Remove-Item "$policy\$k" -Recurse } }
if ($Remove) { exit 0 }
try {
    New-Item "$policy\URLBlocklist" -Force | Out-Null
    New-ItemProperty "$policy\URLBlocklist" -Name '1' -Value '*' | Out-Null
    New-Item "$policy\URLAllowlist" -Force | Out-Null
    $allowed = @($Hosts | ForEach-Object { 'https://{0}:{1}' -f $_, $Port }) + ('file:///' + $dir.Replace('\', '/'))
    for ($i = 0; $i -lt $allowed.Count; $i++) { New-ItemProperty "$policy\URLAllowlist" -Name ($i + 1) -Value $allowed[$i] | Out-Null }
} catch {
    Write-Host ('Tarayici ilkesi yazilamadi: ' + $_.Exception.Message)
}
