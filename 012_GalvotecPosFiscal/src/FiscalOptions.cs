using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>
/// Bound from the configuration section named by SectionName.
/// </summary>
public sealed class FiscalOptions
{
    public const string SectionName = "Fiscal";

    public FiscalVendor Vendor { get; set; }
    public string DeviceId { get; set; } = "OKC-1";
    public FiscalConnectionOptions Connection { get; set; } = new();
    public FiscalTimeoutOptions Timeouts { get; set; } = new();
    public FiscalRetryOptions Retry { get; set; } = new();

    /// <summary>Vergi oranı → cihaz departman numarası eşlemeleri; her departman en fazla bir oranda olur.</summary>
    public List<DepartmentMapping> Departments { get; set; } = [];

    /// <summary>Kasiyer girişinin zorunlu olup olmadığı.</summary>
    public bool RequireCashierLogin { get; set; }

    /// <summary>Bekleyen işlem kaydının dosya yolu.</summary>
    public string? JournalPath { get; set; }

    public SimulatorFiscalOptions Simulator { get; set; } = new();
}

public sealed class FiscalConnectionOptions
{
    public FiscalConnectionKind Kind { get; set; }
    public string? PortName { get; set; }
    public int BaudRate { get; set; } = 115200;
    public string? Host { get; set; }
    public int? Port { get; set; }
    /// <summary>Eşleşme kayıt dosyasının konumu.</summary>
    public string? PairingStorePath { get; set; }
    /// <summary>
    /// Free-form connection settings kept as string pairs.
    /// </summary>
    public Dictionary<string, string> Extra { get; set; } = [];
}

public sealed class FiscalTimeoutOptions
{
    /// <summary>
    /// Limits are in milliseconds.
    /// </summary>
    public int CommandTimeoutMs { get; set; } = 15_000;
    /// <summary>Terminalin kart kararı için bekleme süresi.</summary>
    public int CardPaymentTimeoutMs { get; set; } = 60_000;
    /// <summary>Kart yanıtı için tanınan ek bekleme süresi.</summary>
    public int CardResponseGraceMs { get; set; } = 30_000;

    /// <summary>Kart satışı gönderiminin toplam bekleme süresi; ödeme süresi ile ek sürenin toplamı.</summary>
    public int CardSendTimeoutMs => CardPaymentTimeoutMs + CardResponseGraceMs;

    /// <summary>Satış sonucu için bekleme penceresi.</summary>
    public int SaleResultWindowMs { get; set; } = 120_000;

    /// <summary>Kart satış akışının en uzun süresi; parçalarının toplamı.</summary>
    public int CardFlowMaxMs => CardSendTimeoutMs + SaleResultWindowMs;
    /// <summary>
    /// Reports get a longer limit than ordinary commands.
    /// </summary>
    public int ReportTimeoutMs { get; set; } = 120_000;
    public int ConnectTimeoutMs { get; set; } = 10_000;
    /// <summary>Meşgulken bekleyen mali komutun en fazla bekleyeceği süre.</summary>
    public int LockWaitMs { get; set; } = 30_000;
}

public sealed class FiscalRetryOptions
{
    /// <summary>
    /// With the defaults, three attempts 500 ms apart.
    /// </summary>
    public int MaxAttempts { get; set; } = 3;
    public int DelayMs { get; set; } = 500;
}

/// <summary>Vergi oranı → cihaz departman numarası eşlemesi. Her departmanın YALNIZ BİR vergi oranı olmalı.</summary>
public sealed class DepartmentMapping
{
    /// <summary>
    /// Compared against line VAT rates by exact decimal equality.
    /// </summary>
    public decimal VatRate { get; set; }
    public int DepartmentNo { get; set; }
    /// <summary>Departmanın ürün kategorisi etiketi.</summary>
    public string? Category { get; set; }
}

/// <summary>
/// The default serial and EKU numbers are placeholders for running without a device.
/// </summary>
public sealed class SimulatorFiscalOptions
{
    public string SerialNo { get; set; } = "SIM00000001";
    public string EkuNo { get; set; } = "SIM-EKU-0001";
    public int StartZNo { get; set; } = 1;
    public string CardBankName { get; set; } = "SIMULASYON BANK";
    public int CommandDelayMs { get; set; }
}
