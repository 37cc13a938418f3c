using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Simulator;
using Galvotec.Pos.Fiscal.Vendors;
using Galvotec.Pos.Fiscal.Vendors.Token;

namespace Galvotec.Pos.Fiscal;

/// <summary>
/// Ayarlardaki üreticiye göre ÖKC adaptörünü kurar. <see cref="Validate"/> ayarları cihaz
/// kurulmadan önce denetler; geçersiz ayar <see cref="FiscalException"/> ile reddedilir.
/// </summary>
public static class FiscalDeviceFactory
{
    /// <exception cref="FiscalException">Üretici desteklenmiyorsa veya bir departman birden fazla
    /// KDV oranına eşlenmişse.</exception>
    public static void Validate(FiscalOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!Enum.IsDefined(options.Vendor) || options.Vendor == FiscalVendor.Hugin)
            throw new FiscalException(FiscalErrorCode.NotConfigured,
                $"'{options.Vendor}' üreticisi için ÖKC adaptörü yok.");

        // Her departmanın yalnız bir vergi oranı olur.
        var clash = options.Departments
            .GroupBy(d => d.DepartmentNo)
            .FirstOrDefault(g => g.Select(d => d.VatRate).Distinct().Count() > 1);
        if (clash is not null)
            throw new FiscalException(FiscalErrorCode.ValidationError,
                $"ÖKC departmanı {clash.Key} birden fazla KDV oranına eşlenmiş.");
    }

    /// <summary>Ayarları denetler ve üreticinin adaptörünü verilen günlükle kurar.</summary>
    public static IFiscalDevice Create(FiscalOptions options, FiscalJournal? journal = null)
    {
        Validate(options);
        return options.Vendor switch
        {
            FiscalVendor.Pavo => new PavoFiscalAdapter(options, journal),
            FiscalVendor.Beko => new BekoFiscalAdapter(options, journal),
            FiscalVendor.Ingenico => new IngenicoFiscalAdapter(options, journal),
            FiscalVendor.Profilo => new ProfiloFiscalAdapter(options, journal),
            FiscalVendor.Token when options.Connection.Kind == FiscalConnectionKind.Cloud
                => new TokenCloudFiscalAdapter(options, journal),
            FiscalVendor.Token => new TokenFiscalAdapter(options, journal),
            _ => new SimulatorFiscalDevice(options, journal),
        };
    }
}
