# Stops the collector recorded by start-preview-collector.ps1 and removes its record.
$pidFile = Join-Path $PSScriptRoot 'run/collector.pid'
if (-not (Test-Path $pidFile)) {
    Write-Output 'No collector is recorded.'
    exit 0
}
$collector = Get-Process -Id (Get-Content $pidFile) -ErrorAction SilentlyContinue
Remove-Item $pidFile
if ($collector) {
    Stop-Process -Id $collector.Id
    $collector.WaitForExit()
    Write-Output "Stopped collector process $($collector.Id)."
} else {
    Write-Output 'The recorded collector is no longer running.'
}
