# Installs a staged client update; started by the .cmd beside it (see ClientUpdater.StartUpdater).
# Waits for the client to exit, copies the staged files over the install folder, starts the client
# again, and logs each step to update.log in the updater folder.
param(
    [string]$InstallDir,
    [string]$StageDir,
    [string]$Version,
    [int]$ClientPid,
    [string]$Reason,
    [string]$UpdaterDir
)

$log = Join-Path $UpdaterDir 'update.log'
function Log([string]$text) {
    [IO.File]::AppendAllText($log, '[' + (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + '] ' + $text + "`r`n")
}

Log ('install ' + $Version + ' (' + $Reason + '): waiting for client pid ' + $ClientPid + ' to exit')
Wait-Process -Id $ClientPid -ErrorAction SilentlyContinue
try {
    Get-ChildItem -LiteralPath $StageDir -Force | Copy-Item -Destination $InstallDir -Recurse -Force -ErrorAction Stop
    Log ('copied ' + $StageDir + ' over ' + $InstallDir)
} catch {
    Log ('copy failed: ' + $_.Exception.Message)
}
Start-Process -FilePath (Join-Path $InstallDir 'TelveVo.Client.exe') -WorkingDirectory $InstallDir
Log 'client started'
