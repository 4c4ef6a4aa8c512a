# Starts the collector in the background on 127.0.0.1:$Port, unless the recorded one still runs.
param([int]$Port = 8000)
$runDir = Join-Path $PSScriptRoot 'run'
$pidFile = Join-Path $runDir 'collector.pid'
if (Test-Path $pidFile) {
    $running = Get-Process -Id (Get-Content $pidFile) -ErrorAction SilentlyContinue
    if ($running) {
        Write-Output "Collector already running (process $($running.Id))."
        exit 0
    }
}
# Redirected into log files, so the collector holds none of the launcher's pipes.
$collector = Start-Process -FilePath preview-collector -ArgumentList '--port', $Port -PassThru `
    -RedirectStandardOutput (Join-Path $runDir 'collector.stdout.log') `
    -RedirectStandardError (Join-Path $runDir 'collector.stderr.log')
Start-Sleep -Seconds 2
if ($collector.HasExited) {
    [Console]::Error.WriteLine("preview-collector exited with code $($collector.ExitCode); see $runDir.")
    exit 1
}
Set-Content -Path $pidFile -Value $collector.Id
Write-Output "Collector process: $($collector.Id)"
Write-Output "UI: http://127.0.0.1:$Port"
