/*
 * Plain mutable settings types with defaults: OkcSettings gathers a device list, payment-button
 * visibility flags, two optional per-screen button profiles, VAT rates and maps from products,
 * rates and devices to rates and section numbers. The only computed member is OkcSectionInfo's
 * display label; the other members just hold values.
 */
namespace CYVATIX.Services;

public sealed class OkcDevice
{
    /// <summary>
    /// The defaults describe one enabled main-register device on port 59000 with application number
    /// 1; LastStatus starts as a not-tested marker, and LastTestAt stays null until something sets
    /// it.
    /// </summary>
    public string Name { get; set; } = "INPOS-1";
    public string SerialNo { get; set; } = "";
    public string TsmMatchId { get; set; } = "";
    public DateTime? LastTestAt { get; set; }
    public string ListenIp { get; set; } = "192.168.1.3";
    public int Port { get; set; } = 59000;
    public int ApplicationNo { get; set; } = 1;
    public bool Enabled { get; set; } = true;
    public string Usage { get; set; } = "ANA KASA";
    public string ConnectionType { get; set; } = "GMP3";
    public string LastStatus { get; set; } = "TEST EDİLMEDİ";
}

public sealed class OkcSectionInfo
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public decimal VatRate { get; set; }
    /// <summary>
    /// Whole rates print without decimals and fractional rates keep at most two digits, using the
    /// current culture's separator. For example, Number 1, Name GIDA and VatRate 10 give "1 • GIDA
    /// • KDV %10", and a rate of 8.50 prints as 8.5.
    /// </summary>
    public string Label => $"{Number} • {Name} • KDV %{VatRate:0.##}";
    public override string ToString() => Label;
}

public sealed class PaymentButtonProfile
{
    public bool ShowCash { get; set; } = true;
    public bool ShowCard { get; set; } = true;
    public bool ShowVoucher { get; set; } = true;
    public bool ShowOpenAccount { get; set; } = true;
    public bool ShowAllCash { get; set; } = true;
    public bool ShowAllCard { get; set; } = true;
    public bool ShowInposCash { get; set; } = true;
    public bool ShowInposCard { get; set; } = true;
    public bool ShowInposPartial { get; set; } = true;
    public bool ShowSplit { get; set; } = true;
}

public sealed class OkcSettings
{
    public List<OkcDevice> Devices { get; set; } = new();
    public bool OkcMode { get; set; }
    public bool ShowCashPayment { get; set; } = true;
    public bool ShowCardPayment { get; set; } = true;
    public bool ShowVoucherPayment { get; set; } = true;
    public bool ShowAllCashPayment { get; set; } = true;
    public bool ShowAllCardPayment { get; set; } = true;
    public bool ShowOpenAccountPayment { get; set; } = true;
    public bool ShowInposCashPayment { get; set; } = true;
    public bool ShowInposCardPayment { get; set; } = true;
    public bool ShowInposPartialPayment { get; set; } = true;
    public bool HideInposPaymentButtons { get; set; }
    /// <summary>
    /// These profiles, unlike the flat Show flags above, have no default instance and stay null
    /// until assigned.
    /// </summary>
    public PaymentButtonProfile? TablePaymentButtons { get; set; }
    public PaymentButtonProfile? QuickPaymentButtons { get; set; }
    public TsmOptions Tsm { get; set; } = new();
    public List<decimal> VatRates { get; set; } = new() { 1, 10, 20 };
    public Dictionary<int, decimal> ProductVat { get; set; } = new();
    /// <summary>
    /// A single rate-to-section map sits beside a per-device one keyed by string, so the same VAT
    /// rate can point to a different section number on each device.
    /// </summary>
    public Dictionary<decimal, int> VatSectionMap { get; set; } = new();
    public Dictionary<string, List<OkcSectionInfo>> DeviceSections { get; set; } = new();
    public Dictionary<string, Dictionary<decimal, int>> DeviceVatSectionMap { get; set; } = new();
    public string PreferredGmp3DeviceKey { get; set; } = "";
    public string PreferredTsmDeviceKey { get; set; } = "";
}
