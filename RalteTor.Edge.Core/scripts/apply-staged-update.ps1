# Applies the staged update of RalteTor Edge Core. PowerShellUpdateInstallHost starts a temp copy of
# this script; the Core folder is the parent of the stage folder that holds the attempt marker.
# Steps: hold update-installing.lock, stop the service, keep a copy of the program files, unpack
# update-staged\package.zip over the Core folder, start the service and wait for /health. When the
# new build does not answer, the copy is put back ("GERI DONULUYOR" / "Geri donuldu" in the log).
param(
    [string]$InstallDir,
    [switch]$Unattended,
    [Parameter(Mandatory = $true)][string]$AttemptMarker,
    [Parameter(Mandatory = $true)][string]$LogPath,
    [int]$HealthPort = 9477
)
$ErrorActionPreference = 'Stop'
$service = 'RalteTor Edge Core'
$coreDir = Split-Path -Parent (Split-Path -Parent $AttemptMarker)
$package = Join-Path $coreDir 'update-staged\package.zip'
$backup = Join-Path $coreDir 'update-backup'
New-Item -ItemType Directory -Force -Path (Split-Path -Parent $LogPath) | Out-Null
function Log([string]$message) { Add-Content -Path $LogPath -Value ("{0:o} {1}" -f (Get-Date), $message) }

function Wait-Health {
    for ($i = 0; $i -lt 60; $i++) {
        try { if ((Invoke-RestMethod "http://127.0.0.1:$HealthPort/health" -TimeoutSec 5).ok) { return $true } } catch { }
        Start-Sleep -Seconds 2
    }
    return $false
}

# The journal reads an open lock as "the install script is running".
$lock = [System.IO.File]::Open((Join-Path $coreDir 'update-installing.lock'), 'OpenOrCreate', 'ReadWrite', 'None')
try {
    Log "Kurulum basladi: $package"
    if (-not (Test-Path $package)) { throw "Paket yok: $package" }
    Stop-Service -Name $service -ErrorAction SilentlyContinue
    Remove-Item -Recurse -Force $backup -ErrorAction SilentlyContinue
    New-Item -ItemType Directory -Force -Path $backup | Out-Null
    Get-ChildItem $coreDir -File | Where-Object { $_.Name -ne 'update-installing.lock' } | Copy-Item -Destination $backup
    Expand-Archive -Path $package -DestinationPath $coreDir -Force
    Start-Service -Name $service
    if (Wait-Health) {
        Log 'Kurulum tamam: servis yanit veriyor.'
        Remove-Item -Force $AttemptMarker -ErrorAction SilentlyContinue
    } else {
        Log 'HATA: yeni surum /health yanitlamadi; GERI DONULUYOR.'
        Stop-Service -Name $service -ErrorAction SilentlyContinue
        Copy-Item -Path (Join-Path $backup '*') -Destination $coreDir -Force
        Start-Service -Name $service
        Log 'Geri donuldu: onceki surum yeniden calisiyor.'
    }
} catch {
    Log ("HATA: " + $_.Exception.Message)
    Start-Service -Name $service -ErrorAction SilentlyContinue
} finally {
    $lock.Dispose()
}
