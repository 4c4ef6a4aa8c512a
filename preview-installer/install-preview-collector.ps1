# Prepares what start-preview-collector.ps1 needs; the launcher runs it before every start,
# so repeating it is harmless.
$runDir = Join-Path $PSScriptRoot 'run'
New-Item -ItemType Directory -Force -Path $runDir | Out-Null
$collector = Get-Command preview-collector -CommandType Application -ErrorAction SilentlyContinue
if (-not $collector) {
    [Console]::Error.WriteLine('preview-collector was not found on PATH.')
    exit 1
}
Write-Output "Collector: $($collector[0].Source)"
Write-Output "Run folder: $runDir"
