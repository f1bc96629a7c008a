# GALRELIX RESTORAN - yerel ag (LAN) guvenlik duvari izinleri.
# Programa ve dinledigi portlara gelen baglantilara izin verir. Yonetici olarak calistirilmalidir.
# Cikis kodu 0: kurallar hazir.
param([Parameter(Mandatory = $true)][string]$ExePath)
$ErrorActionPreference = 'Stop'

function Set-GalrelixRule([string]$Name, [hashtable]$Options) {
    # Ayni adli eski kural silinir, boylece tekrar calistirmak kural cogaltmaz.
    Get-NetFirewallRule -DisplayName $Name -ErrorAction SilentlyContinue | Remove-NetFirewallRule
    New-NetFirewallRule -DisplayName $Name -Direction Inbound -Action Allow -Profile Any @Options | Out-Null
    Write-Output "Izin hazir: $Name"
}

Set-GalrelixRule 'GALRELIX RESTORAN Program' @{ Program = $ExePath }
Set-GalrelixRule 'GALRELIX Garson TCP 8787' @{ Protocol = 'TCP'; LocalPort = 8787 }
Set-GalrelixRule 'GALRELIX REST TCP 48241' @{ Protocol = 'TCP'; LocalPort = 48241 }
Set-GalrelixRule 'GALRELIX Kasa Bulma UDP 48240' @{ Protocol = 'UDP'; LocalPort = 48240 }
Set-GalrelixRule 'GALRELIX QR Menu TCP 8096' @{ Protocol = 'TCP'; LocalPort = 8096 }
Set-GalrelixRule 'GALRELIX Arayan Numara TCP 5055' @{ Protocol = 'TCP'; LocalPort = 5055 }
exit 0
