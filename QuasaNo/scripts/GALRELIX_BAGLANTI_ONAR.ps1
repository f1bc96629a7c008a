# GALRELIX RESTORAN - baglanti onarimi ("GALRELIX BAGLANTI ONAR.cmd" calistirir).
# Guvenlik duvari izinlerini yeniden kurar. Gerekirse yonetici olarak kendini yeniden baslatir.
param([string]$ExePath = (Join-Path $PSScriptRoot 'GALRELIX_RESTORAN.exe'))
$ErrorActionPreference = 'Stop'

$admin = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)
if (-not $admin) {
    $p = Start-Process powershell.exe -Verb RunAs -Wait -PassThru -ArgumentList @('-NoProfile', '-ExecutionPolicy', 'Bypass', '-File', "`"$PSCommandPath`"", '-ExePath', "`"$ExePath`"")
    exit $p.ExitCode
}

Write-Output 'GALRELIX baglanti onarimi basladi.'
& (Join-Path $PSScriptRoot 'GALRELIX_FIREWALL.ps1') -ExePath $ExePath
Write-Output 'Baglanti onarimi tamamlandi. Programi yeniden acin.'
Read-Host 'Kapatmak icin Enter'
exit 0
