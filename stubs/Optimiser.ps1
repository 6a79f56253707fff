# Stand-in for the ONYX engine, which is not part of this repository: it says that it started and
# in which working folder, stays up for ONYX_ENGINE_SECONDS seconds (5 when unset) and exits 0.
Write-Output "ONYX engine started in $((Get-Location).Path)"
$seconds = if ($env:ONYX_ENGINE_SECONDS) { [double]$env:ONYX_ENGINE_SECONDS } else { 5 }
Start-Sleep -Seconds $seconds
exit 0
