# GALRELIX RESTORAN - genel sistem onarimi.
# Programi kapatir, yedek klasorunu ve guvenlik duvari izinlerini yeniden hazirlar.
# Gerekirse yonetici olarak kendini yeniden baslatir.
param([string]$ExePath = (Join-Path $PSScriptRoot 'GALRELIX_RESTORAN.exe'))
$ErrorActionPreference = 'Stop'

$admin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
if (-not $admin) {
    $p = Start-Process powershell.exe -Verb RunAs -Wait -PassThru -ArgumentList @('-NoProfile', '-ExecutionPolicy', 'Bypass', '-File', "`"$PSCommandPath`"", '-ExePath', "`"$ExePath`"")
    exit $p.ExitCode
}

Write-Output 'GALRELIX sistem onarimi basladi.'
if (-not (Test-Path -LiteralPath $ExePath)) { Write-Output "HATA: Program bulunamadi: $ExePath. Kurulumu yeniden calistirin."; Read-Host 'Kapatmak icin Enter'; exit 2 }
Stop-Process -Name 'GALRELIX_RESTORAN' -Force -ErrorAction SilentlyContinue
New-Item -ItemType Directory -Force -Path 'C:\GALRELIX RESTORAN YEDEK' | Out-Null
& (Join-Path $PSScriptRoot 'GALRELIX_FIREWALL.ps1') -ExePath $ExePath
Write-Output 'Sistem onarimi tamamlandi. Programi yeniden acin.'
Read-Host 'Kapatmak icin Enter'
exit 0
