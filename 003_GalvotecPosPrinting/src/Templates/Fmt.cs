using System;
using System.Globalization;

namespace Galvotec.Pos.Printing.Templates;

// ╔══════════════════════════════════════════════════════════════════════╗
// ║  Biçimleme — tr-TR, BCL kültür verisi. Özel tablo yok, risk yok.  ║
// ╚══════════════════════════════════════════════════════════════════════╝

/// <summary>Sayı / tarih / miktar biçimleri — her zaman tr-TR.</summary>
public static class Fmt
{
    /// <summary>
    /// Every formatter here passes this culture explicitly, so output stays Turkish (dot thousands,
    /// comma decimals) regardless of the machine's current culture.
    /// </summary>
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>1234.5 → "1.234,50". Genişliği hanelere bölen çağıran tarafın işi.</summary>
    public static string Money(decimal amount) => amount.ToString("N2", Tr);

    /// <summary>2 → "2", 0.5 → "0,5". Tam sayı değilse sonda sıfır bırakma.</summary>
    public static string Quantity(decimal qty) =>
        qty == decimal.Truncate(qty) ? qty.ToString("0", Tr) : qty.ToString("0.###", Tr);

    /// <summary>gg.aa.yyyy SS:dd — adisyon / fiş imzası.</summary>
    public static string DateTime(DateTimeOffset value) => value.ToString("dd.MM.yyyy HH:mm", Tr);

    /// <summary>SS:dd — mutfak / bar fişi.</summary>
    public static string Time(DateTimeOffset value) => value.ToString("HH:mm", Tr);

    /// <summary>%10 / %1,25 — KDV oranı; yuvarlanmış tam sayı da "%20" kalır.</summary>
    public static string Percent(decimal rate) => "%" + rate.ToString("0.##", Tr);
}
