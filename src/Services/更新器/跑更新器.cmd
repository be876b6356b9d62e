@echo off
rem Started by ClientUpdater.StartUpdater with: install folder, staged folder, version,
rem client process id, reason, updater folder (which holds Install-ClientUpdate.ps1).
powershell.exe -NoProfile -ExecutionPolicy Bypass -File "%~6\Install-ClientUpdate.ps1" -InstallDir "%~1" -StageDir "%~2" -Version "%~3" -ClientPid %4 -Reason "%~5" -UpdaterDir "%~6"
