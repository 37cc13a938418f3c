using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Sipariş ekranının iptal/ikram gerekçeleri, mutfağa gönderme koşulu ve paket fişi denetimi.</summary>
public sealed partial class OrderViewModel
{
    /// <summary>Satır ve adisyon iptali için hazır gerekçeler.</summary>
    internal static IReadOnlyList<string> VoidReasons =>
        [Strings.Void_ReasonWrong, Strings.Void_ReasonChanged, Strings.Void_ReasonWait, Strings.Void_ReasonQuality, Strings.Void_ReasonOut];

    /// <summary>İkram için hazır gerekçeler.</summary>
    internal static IReadOnlyList<string> CompReasons =>
        [Strings.Comp_ReasonGuest, Strings.Comp_ReasonDelay, Strings.Comp_ReasonStaff, Strings.Comp_ReasonTasting];

    /// <summary>Masadan başlatılmış süre (adisyon henüz yokken).</summary>
    private TableTimeChargeDto? _areaTimeCharge;

    /// <summary>Mutfağa gidecek bir şey var ve adisyon değiştirilebilir.</summary>
    private bool CanSendItems => IsEditable
        && (HasPending || _order?.Lines.Any(l => l.Status == LineStatus.Added) == true);
}

/// <summary>Tuşlanan numaraya göre masa bulur: adı tam olarak o numara olan ya da numarayla biten masalar.</summary>
internal static class TableFinder
{
    public static List<TableDto> Find(IEnumerable<TableDto> tables, int number)
    {
        var text = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var active = tables.Where(t => t.IsActive).ToList();
        var exact = active.Where(t => t.Name.Trim() == text).ToList();
        if (exact.Count > 0) return exact;
        // "Bahçe 5", "M5" gibi adlar: sondaki sayı numarayla aynıysa eşleşir.
        return active.Where(t =>
        {
            var name = t.Name.Trim();
            var i = name.Length;
            while (i > 0 && char.IsAsciiDigit(name[i - 1])) i--;
            return i < name.Length && name[i..].TrimStart('0') == text.TrimStart('0');
        }).ToList();
    }
}
