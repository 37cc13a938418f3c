namespace Galvotec.Pos.Server.Reporting;

/// <summary>Texts of the product performance report (menu engineering reasons, the missing category).</summary>
public static class ExecLocalization
{
    public static string CostAccessRequired() => "Menü mühendisliği için maliyet görme yetkisi gerekir.";

    public static string NoSalesYet() => "Bu dönemde henüz satış yok.";

    public static string NoCategory() => Strings.ExecUncategorized;
}
