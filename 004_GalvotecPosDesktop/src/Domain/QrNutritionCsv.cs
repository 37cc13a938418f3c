using System.Globalization;
using System.Text;
using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// QR menü besin değerleri için toplu düzenleme dosyası: noktalı virgüllü UTF-8 CSV, her ürün bir
/// satır. Alerjenler virgülle ayrılmış anahtarlardır (<see cref="QrMenuCatalog.Allergens"/>);
/// gramlar ondalık virgülle ya da noktayla yazılabilir, boş hücre "değer yok" demektir.
/// </summary>
public static class QrNutritionCsv
{
    public const string Header = "urun_id;urun;kategori;alerjenler;kalori;protein_g;karbonhidrat_g;yag_g;porsiyon_g";

    /// <summary>Bir dosya satırı; Error doluysa satır uygulanmaz.</summary>
    public sealed record Row(int Line, string Name, Guid? ProductId, IReadOnlyList<string> Allergens,
        int? Calories, decimal? Protein, decimal? Carbs, decimal? Fat, decimal? ServingGrams, string? Error);

    public static byte[] Export(IEnumerable<QrMenuProductDto> products)
    {
        var sb = new StringBuilder(Header).Append('\n');
        foreach (var p in products)
        {
            sb.Append(p.ProductId).Append(';')
              .Append(Cell(p.Name)).Append(';')
              .Append(Cell(p.CategoryName ?? string.Empty)).Append(';')
              .Append(Cell(string.Join(",", p.Allergens))).Append(';')
              .Append(p.Calories?.ToString(CultureInfo.InvariantCulture)).Append(';')
              .Append(Number(p.Protein)).Append(';')
              .Append(Number(p.Carbs)).Append(';')
              .Append(Number(p.Fat)).Append(';')
              .Append(Number(p.ServingGrams)).Append('\n');
        }
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
    }

    /// <summary>
    /// A row is matched by id first, then by exact name (case-insensitive); an unknown product, an
    /// unknown allergen or an out-of-range value gives the row an error instead of a value.
    /// </summary>
    public static IReadOnlyList<Row> Parse(byte[] bytes, IReadOnlyList<QrMenuProductDto> products)
    {
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var rows = new List<Row>();
        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length == 0) continue;
            var c = Split(lines[i]);
            string Get(int index) => index < c.Count ? c[index].Trim() : string.Empty;
            var name = Get(1);
            var product = Guid.TryParse(Get(0), out var id) ? products.FirstOrDefault(p => p.ProductId == id) : null;
            product ??= products.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));

            string? error = product is null ? "Ürün bulunamadı." : null;
            var allergens = Get(3).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (error is null && allergens.FirstOrDefault(a => !QrMenuCatalog.Allergens.ContainsKey(a)) is { } unknown)
                error = $"Bilinmeyen alerjen: {unknown}.";

            int? calories = null;
            if (error is null && Get(4).Length > 0)
            {
                if (int.TryParse(Get(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var kcal) && kcal is >= 0 and <= QrMenuNutrition.MaxCalories)
                    calories = kcal;
                else error = $"Kalori 0–{QrMenuNutrition.MaxCalories} arasında tam sayı olmalı.";
            }
            var protein = Grams(Get(5), QrMenuNutrition.Macro, "Protein", ref error);
            var carbs = Grams(Get(6), QrMenuNutrition.Macro, "Karbonhidrat", ref error);
            var fat = Grams(Get(7), QrMenuNutrition.Macro, "Yağ", ref error);
            var serving = Grams(Get(8), QrMenuNutrition.Serving, "Porsiyon", ref error);
            rows.Add(new Row(i + 1, product?.Name ?? name, product?.ProductId, allergens, calories, protein, carbs, fat, serving, error));
        }
        return rows;
    }

    private static decimal? Grams(string text, Func<decimal?, decimal?> range, string label, ref string? error)
    {
        if (error is not null || text.Length == 0) return null;
        if (decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            && range(value) is { } ok)
            return ok;
        error = $"{label} değeri geçersiz: {text}.";
        return null;
    }

    private static string Number(decimal? value) => value?.ToString("0.#", CultureInfo.InvariantCulture) ?? string.Empty;

    private static string Cell(string value) =>
        value.IndexOfAny([';', '"', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>Splits one line on ';', honouring double quotes and doubled quotes inside them.</summary>
    private static List<string> Split(string line)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else sb.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ';') { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        cells.Add(sb.ToString());
        return cells;
    }
}
