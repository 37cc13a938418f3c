/*
 * Imports products, stock items and recipes from an uploaded tabular file in two stages that share
 * one parsing path. PreviewAsync and ApplyAsync both authorize, base64-decode and hash the upload.
 * ParseAsync then maps header columns and hands the rows to a kind-specific parser. That parser
 * loads current database state, validates each row and records an ImportRowPlan with an action, a
 * summary, errors, warnings and, where something must change, a deferred Apply closure. Preview
 * returns only the resulting DTO, while apply parses the same bytes again and runs the collected
 * closures inside one transaction before saving and recording a security event.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Import;

/// <summary>
/// Excel/CSV uvoz artikala, sirovina i sastavnica: prvo predprikaz bez upisa (dry-run),
/// pa potvrdjeno primenjivanje.
///
/// Red koji ne može tačno da se primi dobija razlog greške; takav red blokira uvoz,
/// osim ako se izričito traži preskakanje redova sa greškom.
/// </summary>
public sealed class ImportService
{
    /// <summary>
    /// The parsers load entities through this context with tracking where the closures later mutate
    /// them, so the same context serves both the parse and the saves in ApplyAsync.
    /// </summary>
    private readonly PosDbContext _db;
    private readonly OpContextFactory _contexts;
    private readonly MenuService _menu;
    private readonly ILogger<ImportService> _logger;
    /// <summary>
    /// Optional; when it is null, ApplyAsync skips the product-count limit check.
    /// </summary>
    private readonly PlanLimitService? _limits;
    /// <summary>
    /// The Serbian Latin culture formats numbers in summaries and backs the case-insensitive
    /// comparer used for every name, code and category match. This lets a key match whatever casing
    /// the file uses.
    /// </summary>
    private static readonly CultureInfo Serbian = CultureInfo.GetCultureInfo("sr-Latn-RS");
    private static readonly StringComparer SerbianIgnoreCase = StringComparer.Create(Serbian, ignoreCase: true);

    // Oznake jedinica u obliku koji daje normalizacija zaglavlja.
    private static readonly Dictionary<string, StockUnit> RawUnitAliases = new()
    {
        ["kom"] = StockUnit.Piece, ["komad"] = StockUnit.Piece, ["pcs"] = StockUnit.Piece,
        ["kg"] = StockUnit.Kilogram, ["kilogram"] = StockUnit.Kilogram, ["kilo"] = StockUnit.Kilogram,
        ["g"] = StockUnit.Gram, ["gram"] = StockUnit.Gram,
        ["l"] = StockUnit.Liter, ["lit"] = StockUnit.Liter, ["litar"] = StockUnit.Liter,
        ["ml"] = StockUnit.Milliliter, ["mililitar"] = StockUnit.Milliliter, ["mililitara"] = StockUnit.Milliliter,
        ["millilitre"] = StockUnit.Milliliter,
        ["porcija"] = StockUnit.Portion, ["portion"] = StockUnit.Portion,
    };

    /// <summary>
    /// Every dependency is stored as given; the plan limit service defaults to null so the importer
    /// can be built without it.
    /// </summary>
    public ImportService(PosDbContext db, OpContextFactory contexts, MenuService menu, ILogger<ImportService> logger,
        PlanLimitService? limits = null)
    {
        _limits = limits;
        _db = db;
        _contexts = contexts;
        _menu = menu;
        _logger = logger;
    }

    /// <summary>Šablon CSV fajla za preuzimanje; sa UTF-8 BOM-om da Excel ispravno otvori
    /// slova sa kvačicama.</summary>
    public static byte[] Template(ImportKind kind)
    {
        var b = new StringBuilder();
        // The header comes from ImportKinds.Columns, the same list MapColumns resolves first by
        // exact name, and it is joined with semicolons like the sample rows below.
        b.AppendLine(string.Join(';', ImportKinds.Columns(kind)));
        // Any kind other than Products or StockItems falls through to the recipe sample rows.
        string[] rows = kind switch
        {
            ImportKind.Products =>
            [
                "1;Naziv;Kategorija;Cena;ESIR šifra;Šifra;Barkod;Opis;Stanica",
                "2;Otvorena cena;Razno;;;OP-1;;Cena se unosi u operativi;Kuhinja",
                "3;Espresso;Topli napici;180;;KF-1;;;Šank",
            ],
            ImportKind.StockItems =>
            [
                "1;Govedje meso mleveno;SIR-1;kg;meso;;30;Da",
                "2;Flaša 0,5l;SIR-2;kom;ambalaza;;;",
                "3;Mleko;SIR-3;l;hrana;;10;Da",
            ],
            _ =>
            [
                "Pljeskavica;250g;Goveđe meso mleveno;;250;g;3",
                "Pljeskavica;250g;Luk;;40;g;10",
                "Vino;;Crno vino;SIR-9;15;cl;0",
            ],
        };
        foreach (string r in rows) b.AppendLine(r);
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(b.ToString())).ToArray();
    }

    /// <summary>
    /// Any kind besides Products and StockItems gets the recipe file name, the same fallback
    /// Template uses.
    /// </summary>
    public static string TemplateFileName(ImportKind kind) => kind switch
    {
        ImportKind.Products => "EVVIRIX-sablon-artikli.csv",
        ImportKind.StockItems => "EVVIRIX-sablon-sirovine.csv",
        _ => "EVVIRIX-sablon-sastavnice.csv",
    };

    /// <summary>Predprikaz: svaki red, svaka promena i razlog greske — bez ijednog upisa.</summary>
    public async Task<ImportPreviewDto> PreviewAsync(ImportKind kind, ImportFileRequest request, CancellationToken ct)
    {
        // Preview needs the same permission as apply, but it is authorized under the plain
        // operation name without the kind segment.
        await Authorize(kind, nameof(PreviewAsync), ct);
        var (bytes, sha) = Decode(request);
        // The preview carries the file hash, which a caller can send back as ExpectedSha256 so
        // apply can tell that the file changed in between.
        return (await ParseAsync(kind, request.FileName, bytes, sha, ct)).Preview;
    }

    /// <summary>Stvarni uvoz. Ponovno pokretanje istog fajla ne pravi duple: red koji se ne razlikuje od trenutnog je "Isto";
    /// SHA se upisuje u bezbednosni dnevnik za svaki uradjeni uvoz.</summary>
    public async Task<ImportResultDto> ApplyAsync(ImportKind kind, ImportFileRequest request, CancellationToken ct)
    {
        // The kind segment is appended to the operation name, and the same string later names the
        // security event.
        var ctx = await Authorize(kind, nameof(ApplyAsync) + ImportKinds.Segment(kind), ct);
        var (bytes, sha) = Decode(request);
        string? expected = request.ExpectedSha256;
        // A null or empty expected hash skips this check. The comparison ignores case because
        // Convert.ToHexString yields uppercase hex.
        if (expected is { Length: > 0 } && !string.Equals(expected, sha, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("Uvoz nije moguć.", ["Fajl se promenio posle predprikaza; pokreni predprikaz ponovo."]);

        // The file is parsed again against the current database rather than reusing an earlier
        // preview, so the actions reflect any edits made since then.
        var plan = await ParseAsync(kind, request.FileName, bytes, sha, ct);
        var preview = plan.Preview;
        // With SkipErrors set, error rows are simply left out, because ParseAsync never puts their
        // closures into the action list.
        if (preview.ErrorCount > 0 && !request.SkipErrors)
            throw new DomainException("Uvoz nije moguć.",
                [$"{preview.ErrorCount} red(ova) ima grešku; ispravi fajl ili izričito preskoči redove sa greškom."]);

        // When nothing is added or updated, no transaction is opened and no security event is
        // written. The result still reports the unchanged and error counts.
        if (preview.AddCount + preview.UpdateCount == 0)
            return new ImportResultDto(kind, 0, 0, preview.UnchangedCount, preview.ErrorCount, sha, ctx.Now, preview);

        // One transaction covers the staged changes, the limit check, both saves and the security
        // event. An exception at any step leaves it uncommitted when it is disposed.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        // The closures run in row order and only stage changes in the context; nothing reaches the
        // database before SaveChangesAsync.
        foreach (var apply in plan.Actions)
            apply();
        // The product limit is checked only for product imports and only when a limit service was
        // supplied. It runs after the closures have staged the new products and before they are
        // saved.
        if (kind == ImportKind.Products && _limits is not null)
            await _limits.EnsureProductLimitAsync(_db, ct);
        // Entity changes are saved first. The security event follows in a second save within the
        // same transaction, so it is discarded together with them if the commit does not happen.
        await _db.SaveChangesAsync(ct);

        // The event stores the file name, hash, format and the counts from the preview built in
        // this call.
        _db.AddSecurityEvent(nameof(ApplyAsync) + ImportKinds.Segment(kind), "Uvoz je primenjen.", request.FileName,
            new { request.FileName, Sha256 = sha, Format = preview.Format.ToString(), preview.AddCount, preview.UpdateCount,
                preview.UnchangedCount, preview.ErrorCount });
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // Only product imports trigger menu invalidation, and only after the commit has succeeded.
        if (kind == ImportKind.Products)
            await _menu.InvalidateAsync(ct);
        _logger.LogInformation("Uvoz {Kind}: +{Add} ~{Update} greške {Errors}; fajl {File}; korisnik {User}",
            kind, preview.AddCount, preview.UpdateCount, preview.ErrorCount, request.FileName, ctx.UserName);
        // The counts come from the preview. SkipErrors changes what is applied, not what is
        // reported.
        return new ImportResultDto(kind, preview.AddCount, preview.UpdateCount, preview.UnchangedCount,
            preview.ErrorCount, sha, ctx.Now, preview);
    }

    /// <summary>
    /// Creates the operation context and requires menu management for product imports and stock
    /// management for the other two kinds. This runs before the upload is decoded.
    /// </summary>
    private async Task<OpContext> Authorize(ImportKind kind, string operation, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync(operation, false, ct);
        ctx.Require(kind == ImportKind.Products ? Permission.ManageMenu : Permission.StockManage);
        return ctx;
    }

    /// <summary>
    /// Decodes the base64 payload, limits it to 512 KB and returns the bytes together with their
    /// uppercase hex SHA-256.
    /// </summary>
    private static (byte[] Bytes, string Sha) Decode(ImportFileRequest request)
    {
        byte[] bytes;
        // Malformed base64 is turned into the same invalid-file error as other unreadable input
        // instead of escaping as a FormatException.
        try { bytes = Convert.FromBase64String(request.ContentBase64); }
        catch (FormatException) { throw TabularFile.Invalid("Fajl nije moguće pročitati."); }
        // The limit applies to the decoded bytes: 524,288 bytes pass and 524,289 are rejected.
        if (bytes.Length > 512 * 1024)
            throw TabularFile.Invalid($"Fajl je prevelik; najviše {512} KB.");
        return (bytes, Convert.ToHexString(SHA256.HashData(bytes)));
    }

    /// <summary>
    /// Shared by preview and apply. It reads the data, maps columns, delegates to the parser for
    /// the kind, and turns the row plans into both the preview DTO and the list of apply closures.
    /// </summary>
    private async Task<ImportPlan> ParseAsync(ImportKind kind, string fileName, byte[] bytes, string sha, CancellationToken ct)
    {
        var data = TabularFile.Read(fileName, bytes);
        var columns = MapColumns(kind, data.Header);
        var notes = new List<string>();
        var ignored = new List<string>();
        // Every non-blank header whose position was not mapped is reported as ignored. For
        // example, with headers Naziv;Kategorija;Boja and the first two mapped, only Boja is
        // listed.
        foreach (string unused in data.Header.Where((h, i) => !string.IsNullOrWhiteSpace(h) && !columns.Values.Contains(i)))
            ignored.Add("Kolona se ne uvozi: " + unused);

        var rows = kind switch
        {
            ImportKind.Products => await ParseProductsAsync(data, columns, notes, ct),
            ImportKind.StockItems => await ParseStockAsync(data, columns, notes, ct),
            _ => await ParseRecipesAsync(data, columns, notes, ct),
        };
        // ToDto reports any row with errors as Error, whatever action the parser set, so the
        // counts below never count a failing row as an add or update.
        var dtos = rows.Select(r => r.ToDto()).ToList();

        var preview = new ImportPreviewDto(kind, fileName, data.Format, sha, dtos.Count,
            dtos.Count(r => r.Action == ImportRowAction.Add), dtos.Count(r => r.Action == ImportRowAction.Update),
            dtos.Count(r => r.Action == ImportRowAction.Unchanged), dtos.Count(r => r.Action == ImportRowAction.Error),
            data.Header, dtos, ignored, notes);
        // Only error-free rows that carry a closure contribute. Unchanged rows have none, and in a
        // recipe import only the first row of each recipe carries one.
        var applies = rows.Where(r => r.Errors.Count == 0 && r.Apply is not null).Select(r => r.Apply!).ToList();
        return new ImportPlan(preview, applies);
    }

    // ---------------- Mapiranje kolona ----------------

    private static Dictionary<string, int> MapColumns(ImportKind kind, IReadOnlyList<string> header)
    {
        // Alternative header spellings for each canonical column, written in normalized form so
        // they compare directly with the normalized header list. Some aliases, such as sifra,
        // appear under columns of different kinds; only the current kind's columns are looked up,
        // so they never compete.
        var aliases = new Dictionary<string, string[]>
        {
            ["Kategorija"] = ["grupa", "category", "gruppe"],
            ["Naziv"] = ["nazivartikla", "artikal", "name", "article", "proizvod", "artikl"],
            ["Cena"] = ["prodajnacena", "mpc", "price", "preis"],
            ["PDV"] = ["pdvstopa", "poreskastopa", "vat", "mwst"],
            ["Šifra"] = ["esirsifra", "sifra", "sifraartikla", "code", "plu"],
            ["Barkod"] = ["barcode", "ean"],
            ["Opis"] = ["description", "napomena"],
            ["Stanica"] = ["kuhinjskastanica", "station", "stampac"],
            ["Aktivan"] = ["aktivno", "active", "prikazujese"],
            ["Šifra sirovine"] = ["sifra", "sifrarobe", "sku", "code"],
            ["Naziv sirovine"] = ["naziv", "name", "nazivrobe", "roba", "sirovina"],
            ["Grupa"] = ["group", "kategorija"],
            ["Jedinica"] = ["jm", "unit"],
            ["Vrsta"] = ["tip", "kind", "type"],
            ["Minimum"] = ["minimalnakolicina", "minkolicina", "min", "minimalnostanje"],
            ["Rok trajanja"] = ["imaroktrajanja", "pratirok", "expiry", "rok"],
            ["Artikal"] = ["nazivartikla", "proizvod", "sifraartikla", "artikl"],
            ["Porcija"] = ["portion", "kolicinaporcije"],
            ["Šifra sastojka"] = ["sifrasirovine", "sifrastavke", "itemcode"],
            ["Sastojak"] = ["nazivsirovine", "sirovina", "nazivsastojka", "ingredient"],
            ["Količina"] = ["kolicina", "qty", "quantity"],
            ["Otpad %"] = ["otpad", "svezotpad", "waste", "wastepercent"],
        };
        var normalized = header.Select(TabularFile.NormalizeHeader).ToList();
        var map = new Dictionary<string, int>();
        // Columns are resolved in the order ImportKinds.Columns lists them, and a header position
        // claimed by an earlier column is not given to a later one.
        foreach (string column in ImportKinds.Columns(kind))
        {
            // An exact match on the normalized canonical name takes precedence over any alias.
            int index = normalized.IndexOf(TabularFile.NormalizeHeader(column));
            // Fallback: the first header that equals one of this column's aliases and whose
            // position is still unclaimed.
            index = index >= 0 ? index : normalized.FindIndex(h => aliases.TryGetValue(column, out string[]? a) &&
                a.Contains(h) && !map.ContainsValue(normalized.IndexOf(h)));
            // An exact match whose position is already claimed is dropped rather than shared,
            // which leaves this column unmapped.
            if (index >= 0 && !map.ContainsValue(index)) map[column] = index;
        }
        // Only these columns are mandatory; every other column is optional, and when it is
        // unmapped Cell reads it as empty.
        string[] required = kind switch
        {
            ImportKind.Products => ["Kategorija", "Naziv"],
            ImportKind.StockItems => ["Naziv sirovine"],
            _ => ["Artikal", "Količina"],
        };
        var missing = required.Where(r => !map.ContainsKey(r)).ToList();
        // Recipes need at least one way to identify the ingredient, so either ingredient column
        // satisfies this check.
        if (kind == ImportKind.Recipes && !map.ContainsKey("Šifra sastojka") && !map.ContainsKey("Sastojak")) missing.Add("Šifra sastojka ili Sastojak");
        // A missing required column rejects the whole file before any row is parsed.
        if (missing.Count > 0) throw TabularFile.Invalid("Nedostaje obavezna kolona: " + string.Join(", ", missing) + ".");
        return map;
    }

    /// <summary>
    /// Returns the trimmed cell, or an empty string when the column is unmapped or the row has
    /// fewer cells than the index. Short rows therefore read as blanks instead of failing.
    /// </summary>
    private static string Cell(TabularRow row, Dictionary<string, int> map, string name) =>
        map.TryGetValue(name, out int i) && i < row.Cells.Count ? row.Cells[i].Trim() : string.Empty;

    /// <summary>
    /// Blank becomes null, which the parsers treat as not given. For updates this means the stored
    /// value is kept.
    /// </summary>
    private static string? OptionalCell(TabularRow row, Dictionary<string, int> map, string name)
    {
        string value = Cell(row, map, name);
        return value.Length > 0 ? value : null;
    }

    /// <summary>
    /// A successful parse may still yield null, which callers treat as an absent value. Only a
    /// failed parse adds an error that names the column and quotes the raw cell.
    /// </summary>
    private static decimal? ParseDecimalCell(TabularRow row, Dictionary<string, int> map, string name, ImportRowPlan plan)
    {
        if (TabularFile.TryParseDecimal(Cell(row, map, name), out decimal? parsed)) return parsed;
        plan.Errors.Add(name + ": nije broj — \"" + Cell(row, map, name) + "\".");
        return null;
    }

    /// <summary>
    /// Same contract as ParseDecimalCell, but for yes/no values.
    /// </summary>
    private static bool? ParseBoolCell(TabularRow row, Dictionary<string, int> map, string name, ImportRowPlan plan)
    {
        if (TabularFile.TryParseBool(Cell(row, map, name), out bool? parsed)) return parsed;
        plan.Errors.Add(name + ": očekuje se da/ne — \"" + Cell(row, map, name) + "\".");
        return null;
    }

    /// <summary>
    /// Null values are skipped, so optional fields are limited only when present.
    /// </summary>
    private static void MaxLength(ImportRowPlan plan, string name, string? value, int max)
    {
        if (value is not null && value.Length > max)
            plan.Errors.Add($"{name}: najviše {max} znakova.");
    }

    /// <summary>
    /// Two decimals with the Serbian separators, for example 180 becomes 180,00.
    /// </summary>
    private static string F(decimal value) => value.ToString("0.00", Serbian);

    // ---------------- Proizvodi ----------------

    private async Task<List<ImportRowPlan>> ParseProductsAsync(TabularData data, Dictionary<string, int> map,
        List<string> notes, CancellationToken ct)
    {
        // Categories and products are loaded with tracking because the update closures mutate
        // these same instances. Portions are included only for the warning about portion prices.
        var categories = await _db.Categories.ToListAsync(ct);
        var products = await _db.Products.Include(p => p.Portions).ToListAsync(ct);
        // Only active tax rates can be matched or chosen as the default.
        var taxRates = await _db.TaxRates.AsNoTracking().Where(t => t.IsActive).ToListAsync(ct);
        TaxRate? defaultTax = await DefaultTaxAsync(taxRates, ct);
        // Categories created during this parse, keyed case-insensitively so that rows spelling the
        // same new name in different casing share one entity.
        var newCategories = new Dictionary<string, Category>(SerbianIgnoreCase);
        // Holds each row's identity, its code when present and otherwise its name, to catch
        // repeated rows within the file.
        var codeKeys = new HashSet<string>(SerbianIgnoreCase);
        var productKeys = new HashSet<string>(SerbianIgnoreCase);
        var rows = new List<ImportRowPlan>();

        foreach (TabularRow row in data.Rows)
        {
            string name = Cell(row, map, "Naziv");
            string? code = OptionalCell(row, map, "Šifra");
            // The row key shows code and name when a code exists, otherwise the name alone.
            var plan = new ImportRowPlan(row.RowNumber, code is null ? name : $"{code} · {name}");
            rows.Add(plan);
            string categoryName = Cell(row, map, "Kategorija");

            // Checks accumulate rather than stopping early, so the preview lists every problem
            // with a row at once.
            if (name.Length == 0) plan.Errors.Add("Naziv je obavezan.");
            if (categoryName.Length == 0) plan.Errors.Add("Kategorija je obavezna.");
            MaxLength(plan, "Naziv", name, 100);
            MaxLength(plan, "Kategorija", categoryName, 60);
            MaxLength(plan, "Šifra", code, 20);

            string? barcode = OptionalCell(row, map, "Barkod");
            MaxLength(plan, "Barkod", barcode, 50);
            string? description = OptionalCell(row, map, "Opis");
            MaxLength(plan, "Opis", description, 500);
            string? station = OptionalCell(row, map, "Stanica");
            MaxLength(plan, "Stanica", station, 40);

            decimal? price = ParseDecimalCell(row, map, "Cena", plan);
            // A blank price passes this pattern test and is handled further down. Both bounds are
            // inclusive, so 0 and 1,000,000 are accepted.
            if (price is < 0 or > 1000000m) plan.Errors.Add("Cena mora biti između 0 i 1.000.000.");
            decimal? vat = ParseDecimalCell(row, map, "PDV", plan);
            bool? active = ParseBoolCell(row, map, "Aktivan", plan);

            // U jednom CSV-u jedno šifra/naziv proizvoda: dupli red se ne sme "ispraviti" drugim.
            if (!codeKeys.Add(code ?? name) && name.Length > 0) plan.Errors.Add("Artikal se ponavlja u fajlu.");
            if (code is not null && !productKeys.Add(code) && name.Length > 0 && !plan.Errors.Contains("Artikal se ponavlja u fajlu."))
                plan.Errors.Add("Šifra se ponavlja u fajlu.");

            // The product is looked up by code first and then by name.
            Product? existing = null;
            if (code is not null) existing = products.FirstOrDefault(p => SerbianIgnoreCase.Equals(p.ShortCode, code));
            // The name lookup also runs when a code was given but matched nothing. A file can
            // therefore attach a new code to a product that is found by name.
            if (existing is null && name.Length > 0)
            {
                var byName = products.Where(p => SerbianIgnoreCase.Equals(p.Name, name)).ToList();
                // When several stored products share the name, the row cannot pick one and needs a
                // code instead.
                if (byName.Count > 1) plan.Errors.Add("Više artikala ima isti naziv; dodaj šifru.");
                else existing = byName.FirstOrDefault();
            }
            // Flags any product other than the one chosen that holds the same code. Because the
            // code lookup picks the first holder, this fires only when several stored products
            // carry that code.
            if (code is not null && products.Any(p => p != existing && SerbianIgnoreCase.Equals(p.ShortCode, code)))
                plan.Errors.Add("Šifra " + code + " već pripada drugom artiklu.");

            // New products need a price; existing products keep theirs when the cell is blank.
            if (existing is null && price is null) plan.Errors.Add("Cena je obavezna za novi artikal.");
            TaxRate? tax = null;
            // An explicit VAT must equal an active rate after rounding to two decimals, so 20.004
            // matches a 20.00 rate. Without a value, a new product takes the default rate, and an
            // existing product keeps its own because tax stays null.
            if (vat is not null)
            {
                decimal percent = vat.Value;
                tax = taxRates.FirstOrDefault(t => t.RatePercent == Math.Round(percent, 2));
                if (tax is null) plan.Errors.Add("PDV " + percent.ToString("0.##", Serbian) + "% nije podešena stopa.");
            }
            else if (existing is null)
            {
                tax = defaultTax;
                if (tax is null) plan.Errors.Add("Nijedna stopa PDV-a nije podešena.");
            }

            // A row with any error stops here with no closure, and ToDto reports it as Error.
            if (plan.Errors.Count > 0) continue;
            Category? category = categories.FirstOrDefault(c => SerbianIgnoreCase.Equals(c.Name, categoryName));
            if (category is null && !newCategories.TryGetValue(categoryName, out category))
            {
                // A new category is placed after the existing ones and any created earlier in this
                // parse, and it takes this row's station. Its Add is stored on the plan so it only
                // runs if this row is applied.
                var created = new Category(categoryName, categories.Count + newCategories.Count + 1, null, station);
                newCategories[categoryName] = created;
                category = created;
                // Only the first row that introduces a new category adds it. Later rows get the
                // same entity from newCategories and add nothing.
                plan.Apply = () => _db.Categories.Add(created);
                plan.Warnings.Add("Nova kategorija: " + categoryName);
            }

            if (existing is null)
            {
                // tax is never null here. For a new product either an explicit rate matched or the
                // default applied, and otherwise an error already ended the row.
                TaxRate rate = tax!;
                plan.Action = ImportRowAction.Add;
                plan.Summary = $"{categoryName} · {F(price!.Value)} · PDV % {rate.RatePercent.ToString("0.##", Serbian)}";
                // Any category-add closure is captured so that it runs before the product that
                // uses the category.
                var addCategory = plan.Apply;
                plan.Apply = () =>
                {
                    addCategory?.Invoke();
                    // products.Count is the count loaded at parse time, so every product added by
                    // one import gets the same sort order.
                    var p = new Product(category.Id, name, price.Value, rate.Id, products.Count);
                    // Update runs right after the constructor to set the remaining fields. The
                    // open-price flag is false, and active defaults to true when the cell is
                    // blank.
                    p.Update(category.Id, name, description, price.Value, rate.Id, barcode, code, station, false,
                        products.Count, active ?? true);
                    _db.Products.Add(p);
                };
                continue;
            }

            // Blank cells keep the stored values. A null tax here means the existing rate stays.
            decimal newPrice = price ?? existing.Price;
            Guid newTax = tax?.Id ?? existing.TaxRateId;
            bool newActive = active ?? existing.IsActive;
            var changes = new List<string>();
            if (existing.CategoryId != category.Id) changes.Add($"Kategorija: {categoryName}");
            // The name comparison is ordinal even though matching ignored case, so a row that only
            // changes casing still counts as an update.
            if (!string.Equals(existing.Name, name, StringComparison.Ordinal)) changes.Add($"Naziv: {name}");
            if (existing.Price != newPrice) changes.Add($"Cena {F(existing.Price)} → {F(newPrice)} din");
            // If the rate differs, tax cannot be null, because newTax falls back to the stored
            // rate whenever tax is null.
            if (existing.TaxRateId != newTax) changes.Add("PDV " + tax!.RatePercent.ToString("0.##", Serbian));
            if (barcode is not null && existing.Barcode != barcode) changes.Add("Barkod");
            if (code is not null && existing.ShortCode != code) changes.Add("Šifra");
            if (description is not null && existing.Description != description) changes.Add("Opis");
            if (station is not null && existing.KitchenStation != station) changes.Add("Stanica");
            if (existing.IsActive != newActive) changes.Add(newActive ? "aktiviran" : "deaktiviran");
            // Only the base price is imported; the product is updated while its portion prices
            // stay as they are, and a warning says so.
            if (price is not null && existing.Portions.Count > 0) plan.Warnings.Add("Artikal ima porcije; cene porcija se ne menjaju.");

            // An unchanged row keeps no closure, so applying it does nothing.
            if (changes.Count == 0)
            {
                plan.Action = ImportRowAction.Unchanged;
                plan.Apply = null;
                continue;
            }
            plan.Action = ImportRowAction.Update;
            plan.Summary = string.Join(", ", changes);
            var addNewCategory = plan.Apply;
            plan.Apply = () =>
            {
                addNewCategory?.Invoke();
                // Update rewrites every field. Blank cells pass the stored values back, while the
                // open-price flag and sort order are always kept.
                existing.Update(category.Id, name, description ?? existing.Description, newPrice,
                    newTax, barcode ?? existing.Barcode, code ?? existing.ShortCode, station ?? existing.KitchenStation,
                    existing.IsOpenPrice, existing.SortOrder, newActive);
            };
        }

        // The notes summarize the new categories and the default rate for the preview.
        if (newCategories.Count > 0) notes.Add(
            $"Nova kategorija: {newCategories.Count} ({string.Join(", ", newCategories.Keys)})");
        if (defaultTax is not null) notes.Add("Podrazumevani PDV " + defaultTax.RatePercent.ToString("0.##", Serbian)
            + "% primenjuje se gde stopa nije navedena.");
        return rows;
    }

    /// <summary>
    /// Reads defaultVatPercent from the import.defaults setting and uses 10 % when the setting is
    /// missing or cannot be read. If no active rate equals that percentage, the active rate closest
    /// to 10 % is chosen. For example, with rates 0, 10 and 20 and a setting of 15, the result is
    /// the 10 % rate.
    /// </summary>
    private async Task<TaxRate?> DefaultTaxAsync(List<TaxRate> taxRates, CancellationToken ct)
    {
        var setting = await _db.IntegrationSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "import.defaults", ct);
        decimal? percent = null;
        if (setting is not null)
        {
            try
            {
                // Missing keys, non-numeric values and unrepresentable numbers all throw one of
                // the exceptions filtered below, and each of them leaves percent null.
                percent = System.Text.Json.JsonDocument.Parse(setting.ValueJson)
                    .RootElement.GetProperty("defaultVatPercent")
                    .GetDecimal();
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException
                                           or InvalidOperationException or FormatException)
            {
                // Neispravno podešavanje: koristi se stopa najbliža 10 %.
            }
        }
        // Ties in distance keep the earlier rate in list order, because OrderBy is stable. For
        // example, rates 5 and 15 are both 5 away from 10.
        return taxRates.FirstOrDefault(t => t.RatePercent == (percent ?? 10m))
            ?? taxRates.OrderBy(t => Math.Abs(t.RatePercent - 10m)).FirstOrDefault();
    }

    // ---------------- Sirovine ----------------

    private async Task<List<ImportRowPlan>> ParseStockAsync(TabularData data, Dictionary<string, int> map,
        List<string> notes, CancellationToken ct)
    {
        // Stock items are tracked for the update closures. inUse holds every item id that appears
        // in at least one stock movement.
        var items = await _db.StockItems.ToListAsync(ct);
        var inUse = (await _db.StockMovements.AsNoTracking().Select(m => m.StockItemId).Distinct()
            .ToListAsync(ct)).ToHashSet();
        var codeKeys = new HashSet<string>(SerbianIgnoreCase);
        var rows = new List<ImportRowPlan>();
        foreach (TabularRow row in data.Rows)
        {
            string name = Cell(row, map, "Naziv sirovine");
            string? code = OptionalCell(row, map, "Šifra sirovine");
            var plan = new ImportRowPlan(row.RowNumber, code is null ? name : $"{code} · {name}");
            rows.Add(plan);
            if (name.Length == 0) plan.Errors.Add("Naziv sirovine je obavezan.");
            MaxLength(plan, "Naziv sirovine", name, 100);
            MaxLength(plan, "Šifra sirovine", code, 30);
            string? group = OptionalCell(row, map, "Grupa");
            MaxLength(plan, "Grupa", group, 60);
            string? barcode = OptionalCell(row, map, "Barkod");
            MaxLength(plan, "Barkod", barcode, 50);
            string? rawUnit = OptionalCell(row, map, "Jedinica");
            // The unit text goes through the same alias table as ParseUnit. A non-blank value that
            // is not recognized becomes an error.
            StockUnit? unit = ParseUnit(rawUnit);
            if (rawUnit is not null && unit is null) plan.Errors.Add("Jedinica \"" + rawUnit + "\" nije prepoznata.");
            StockItemKind? kind = ParseKind(OptionalCell(row, map, "Vrsta"));
            // ParseKind returns an undefined enum value for unrecognized text. IsDefined catches
            // it, and kind is reset to null so the value goes no further.
            if (kind is StockItemKind rawKind && !Enum.IsDefined(rawKind))
            {
                plan.Errors.Add("Nepoznata vrsta sirovine.");
                kind = null;
            }
            decimal? min = ParseDecimalCell(row, map, "Minimum", plan);
            if (min is < 0) plan.Errors.Add("Minimum ne može biti negativan.");
            bool? expiry = ParseBoolCell(row, map, "Rok trajanja", plan);
            bool? active = ParseBoolCell(row, map, "Aktivan", plan);
            // The duplicate check is keyed on the code, or on the name when there is no code. Rows
            // with a blank name are skipped because they already carry an error.
            if (name.Length > 0 && !codeKeys.Add(code ?? name)) plan.Errors.Add("Sirovina se ponavlja u fajlu.");

            // A name match is accepted only when the row has no code or the matched item has none.
            // A row coded A1 therefore never attaches to a same-named item already coded B2, and
            // it becomes a new item instead.
            StockItem? existing = code is null ? null : items.FirstOrDefault(i => SerbianIgnoreCase.Equals(i.Code, code));
            if (existing is null && name.Length > 0)
            {
                var byName = items.Where(i => SerbianIgnoreCase.Equals(i.Name, name)).ToList();
                if (byName.Count > 1) plan.Errors.Add("Više sirovina ima isti naziv; dodaj šifru.");
                else if (code is null || byName.FirstOrDefault()?.Code is null) existing = byName.FirstOrDefault();
            }
            // A missing unit for a new item is reported only when the row has no other error.
            if (existing is null && unit is null && plan.Errors.Count == 0)
                plan.Errors.Add("Jedinica je obavezna za novu sirovinu.");

            // An item that appears in any stock movement keeps its unit. A change is reported as
            // old symbol → new symbol.
            if (existing is not null && unit is { } newUnit && newUnit != existing.Unit && inUse.Contains(existing.Id))
                plan.Errors.Add($"Jedinica se ne može menjati jer sirovina ima promet ({StockMath.Symbol(existing.Unit)} → {StockMath.Symbol(newUnit)}).");

            if (plan.Errors.Count > 0) continue;
            if (existing is null)
            {
                plan.Action = ImportRowAction.Add;
                plan.Summary = (group ?? "bez grupe") + " · " + StockMath.Symbol(unit!.Value) +
                               (min is { } m ? " · min. " + m.ToString("0.###", Serbian) : string.Empty);
                plan.Apply = () =>
                {
                    // Constructor then Update, so the optional fields are set as well. The kind
                    // defaults to raw material, expiry tracking to false and active to true.
                    var item = new StockItem(name, unit.Value, kind ?? StockItemKind.RawMaterial, code, group);
                    item.Update(name, kind ?? StockItemKind.RawMaterial, code, group, barcode, min, expiry ?? false, null, active ?? true);
                    _db.StockItems.Add(item);
                };
                continue;
            }

            var changes = new List<string>();
            if (!string.Equals(existing.Name, name, StringComparison.Ordinal)) changes.Add($"Naziv: {name}");
            if (code is not null && existing.Code != code) changes.Add("Šifra");
            if (group is not null && existing.Group != group) changes.Add("Grupa: " + group);
            if (unit is { } changedUnit && changedUnit != existing.Unit) changes.Add("Jedinica: " + StockMath.Symbol(changedUnit));
            if (kind is { } k && k != existing.Kind) changes.Add("Vrsta");
            if (min is not null && existing.MinQuantity != StockMath.Qty(min.Value)) changes.Add("Minimum: " + min.Value.ToString("0.###", Serbian));
            if (expiry is not null && expiry.Value != existing.TracksExpiry) changes.Add(expiry.Value ? "prati rok trajanja" : "ne prati rok trajanja");
            if (barcode is not null && existing.Barcode != barcode) changes.Add("Barkod");
            if (active is not null && active.Value != existing.IsActive) changes.Add(active.Value ? "aktiviran" : "deaktiviran");
            // Rows with no difference keep no closure.
            if (changes.Count == 0)
            {
                plan.Action = ImportRowAction.Unchanged;
                continue;
            }
            plan.Action = ImportRowAction.Update;
            plan.Summary = string.Join(", ", changes);
            plan.Apply = () =>
            {
                // ChangeUnit runs only when the unit really differs. Parsing already turned such a
                // change into an error for items that have movements.
                if (unit is { } u && u != existing.Unit) existing.ChangeUnit(u);
                existing.Update(name, kind ?? existing.Kind, code ?? existing.Code, group ?? existing.Group,
                    barcode ?? existing.Barcode, min ?? existing.MinQuantity, expiry ?? existing.TracksExpiry,
                    existing.DefaultWarehouseId, active ?? existing.IsActive);
            };
        }
        return rows;
    }

    /// <summary>
    /// The text is normalized like a header before the lookup, so the alias table only needs
    /// normalized forms. Null, empty or unknown text returns null.
    /// </summary>
    public static StockUnit? ParseUnit(string? text) =>
        text is { Length: > 0 } && RawUnitAliases.TryGetValue(TabularFile.NormalizeHeader(text), out StockUnit unit) ? unit : null;

    /// <summary>
    /// Blank means not given. Text that is not recognized maps to -1, an undefined value that the
    /// caller detects with Enum.IsDefined. Material and packaging words count as raw material, and
    /// only the sale-related words give Resale.
    /// </summary>
    private static StockItemKind? ParseKind(string? text) => TabularFile.NormalizeHeader(text ?? string.Empty) switch
    {
        "" => null,
        "sirovina" or "rawmaterial" => StockItemKind.RawMaterial,
        "artikal" or "roba" or "robazaprodaju" or "item" => StockItemKind.Resale,
        "materijal" or "ambalaza" => StockItemKind.RawMaterial,
        _ => (StockItemKind)(-1),
    };

    // ---------------- Sastavnice ----------------

    private async Task<List<ImportRowPlan>> ParseRecipesAsync(TabularData data, Dictionary<string, int> map,
        List<string> notes, CancellationToken ct)
    {
        // Products and stock items are read without tracking, because only recipes are changed.
        // Conversions are included to resolve package units.
        var products = await _db.Products.AsNoTracking().Include(p => p.Portions).ToListAsync(ct);
        var items = await _db.StockItems.AsNoTracking().Include(i => i.Conversions).ToListAsync(ct);
        // The lookup by id is handed to Recipe.Validate inside the apply closure.
        var itemById = items.ToDictionary(i => i.Id);
        var existingRecipes = await _db.Recipes.Include(r => r.Lines).ToListAsync(ct); // uređuju se u mestu, kroz SetLines
        // Per-row parsed values are collected so that rows can later be grouped into whole
        // recipes.
        var entries = new List<RecipeEntry>();
        var rows = new List<ImportRowPlan>();

        foreach (TabularRow row in data.Rows)
        {
            string productText = Cell(row, map, "Artikal");
            string? portionText = OptionalCell(row, map, "Porcija");
            var plan = new ImportRowPlan(row.RowNumber, portionText is null ? productText : $"{productText} ({portionText})");
            rows.Add(plan);
            Product? product = null;
            if (productText.Length == 0) plan.Errors.Add("Artikal je obavezan.");
            else
            {
                // The product text is matched as a code first and then as a name. Several name
                // matches are ambiguous and need a code.
                var matches = products.Where(p => SerbianIgnoreCase.Equals(p.ShortCode, productText)).ToList();
                if (matches.Count == 0) matches = products.Where(p => SerbianIgnoreCase.Equals(p.Name, productText)).ToList();
                if (matches.Count == 0) plan.Errors.Add("Artikal nije pronađen: " + productText);
                else if (matches.Count > 1) plan.Errors.Add("Više artikala odgovara nazivu; koristi šifru.");
                else product = matches[0];
            }
            ProductPortion? portion = null;
            if (product is not null && portionText is not null)
            {
                // The portion name must match one of the product's own portions. The error lists
                // the available portions, or says there are none.
                portion = product.Portions.FirstOrDefault(p => SerbianIgnoreCase.Equals(p.Name, portionText));
                if (portion is null) plan.Errors.Add($"Porcija \"{portionText}\" ne postoji na artiklu (" +
                                                      (product.Portions.Count == 0 ? "artikal nema porcija"
                                                          : string.Join(", ", product.Portions.Select(x => x.Name))) + ").");
            }

            string? itemCode = OptionalCell(row, map, "Šifra sastojka");
            string? itemName = OptionalCell(row, map, "Sastojak");
            StockItem? item = null;
            if (itemCode is null && itemName is null) plan.Errors.Add("Nedostaje šifra ili naziv sirovine.");
            else
            {
                // The ingredient is looked up by code first, then by name.
                if (itemCode is not null) item = items.FirstOrDefault(i => SerbianIgnoreCase.Equals(i.Code, itemCode));
                if (item is null && itemName is not null)
                {
                    var byName = items.Where(i => SerbianIgnoreCase.Equals(i.Name, itemName)).ToList();
                    if (byName.Count > 1) plan.Errors.Add("Više sirovina ima isti naziv; koristi šifru.");
                    else item = byName.FirstOrDefault();
                }
                // A not-found error is added only when the row has no earlier error, which also
                // keeps it from repeating the ambiguous-name error.
                if (item is null && plan.Errors.Count == 0) plan.Errors.Add("Sirovina nije u katalogu: " + (itemCode ?? itemName));
                else if (item is not null && !item.IsActive) plan.Errors.Add("Sirovina nije aktivna: " + item.Name);
            }

            decimal? qty = ParseDecimalCell(row, map, "Količina", plan);
            // An unparseable quantity already has an error starting with the column name, so the
            // required-value error is added only for a blank cell.
            if (qty is null && !plan.Errors.Any(e => e.StartsWith("Količina", StringComparison.Ordinal))) plan.Errors.Add("Količina je obavezna.");
            else if (qty is <= 0 or > 1000000m) plan.Errors.Add("Količina mora biti veća od 0 i najviše 1.000.000.");
            // A blank or unparseable waste value counts as 0, and a parse failure is still
            // recorded as an error.
            decimal waste = ParseDecimalCell(row, map, "Otpad %", plan) ?? 0;
            if (waste is < 0 or > 95) plan.Errors.Add($"Otpad mora biti između 0 i {95m}%.");

            StockUnit? unit = null;
            Guid? conversionId = null;
            string? unitText = OptionalCell(row, map, "Jedinica");
            // The unit text first matches one of the item's named conversions, and otherwise a
            // standard unit alias. Without text, both stay null and the item's base unit applies.
            if (item is not null && unitText is not null)
            {
                var conversion = item.Conversions.FirstOrDefault(c => SerbianIgnoreCase.Equals(c.Name, unitText));
                if (conversion is not null) conversionId = conversion.Id;
                else
                {
                    unit = ParseUnit(unitText);
                    if (unit is null) plan.Errors.Add("Jedinica \"" + unitText + "\" nije ni jedinica ni pakovanje te sirovine.");
                }
            }
            // Količina mora moći da se svede na osnovnu jedinicu sirovine.
            if (item is not null && qty is > 0 && plan.Errors.Count == 0)
            {
                // This is a trial conversion whose result is discarded; only a DomainException
                // matters, and it turns into a row error.
                try { item.ToStockQuantity(qty.Value, unit, conversionId); }
                catch (DomainException) { plan.Errors.Add($"Količina za \"{item.Name}\" ne može da se svede na osnovnu jedinicu ({StockMath.Symbol(item.Unit)}); proveri jedinicu."); }
            }
            // Every row becomes an entry, even one with errors, so that grouping can spread a
            // failure to the whole recipe. A missing quantity is stored as 0.
            entries.Add(new RecipeEntry(row, plan, product, portion, item, qty ?? 0, unit, conversionId, waste));
        }

        int added = 0;
        // Rows are grouped by product and portion, and each group is one recipe that replaces the
        // stored one as a whole. Rows without a resolved product are not grouped.
        foreach (var group in entries.Where(r => r.Product is not null).GroupBy(r => (ProductId: r.Product!.Id, PortionId: r.Portion?.Id)))
        {
            var lines = group.ToList();
            var product = lines[0].Product!;
            // One bad row blocks the whole recipe, so a partial recipe is never written.
            if (lines.Any(r => r.Plan.Errors.Count > 0))
            {
                foreach (var r in lines.Where(r => r.Plan.Errors.Count == 0)) r.Plan.Errors.Add("Sastavnica se ne uvozi jer drugi red iste sastavnice ima grešku.");
                continue;
            }
            // A null portion id matches the product's base recipe.
            Recipe? existing = existingRecipes.FirstOrDefault(r => r.ProductId == group.Key.ProductId && r.PortionId == group.Key.PortionId);
            // The incoming lines are normalized for comparison and storage. Quantities go through
            // StockMath.Qty, and waste is rounded to two decimals away from zero, so 12.345
            // becomes 12.35.
            var incoming = lines.Select(r => (StockItemId: r.Item!.Id, Quantity: StockMath.Qty(r.Quantity), r.Unit, r.ConversionId,
                WastePercent: Math.Round(r.Waste, 2, MidpointRounding.AwayFromZero))).ToList();
            // A recipe counts as the same only if it is active, has no ScaleOfBase, and its lines
            // in SortOrder match the incoming lines one for one in file order. A file that lists
            // the same lines in a different order therefore counts as an update.
            bool same = existing is { ScaleOfBase: null, IsActive: true } && existing.Lines.Count == incoming.Count && existing.Lines.OrderBy(l => l.SortOrder)
                .Zip(incoming).All(z => z.First.StockItemId == z.Second.StockItemId && z.First.Quantity == z.Second.Quantity &&
                                        z.First.Unit == z.Second.Unit && z.First.ConversionId == z.Second.ConversionId &&
                                        z.First.WastePercent == z.Second.WastePercent);
            // Every row of the group shares one action.
            var action = existing is null ? ImportRowAction.Add : same ? ImportRowAction.Unchanged : ImportRowAction.Update;
            // For updates the note also gives how many lines the stored recipe had.
            string note = $"{lines.Count} stavki" + (existing is null || same ? string.Empty
                : $", zamenjuje postojeću ({existing.Lines.Count} stavki)");
            foreach (var r in lines)
            {
                r.Plan.Action = action;
                r.Plan.Summary = $"{r.Item!.Name}: {r.Quantity.ToString("0.###", Serbian)} {UnitLabel(r)}, otpad {r.Waste.ToString("0.##", Serbian)}% · {note}";
            }
            if (action != ImportRowAction.Unchanged)
            {
                // Only new recipes increase the added count reported in the notes.
                if (existing is null) added++;
                Guid? portionId = group.Key.PortionId;
                // Only the first row carries the closure, so each recipe is written once. Because
                // the group is error-free, skipping error rows never drops that first row.
                lines[0].Plan.Apply = () =>
                {
                    Recipe? recipe = existing;
                    if (recipe is null)
                    {
                        recipe = new Recipe(product.Id, portionId);
                        _db.Recipes.Add(recipe);
                    }
                    // The existing note is passed back unchanged.
                    recipe.Update(null, recipe.Note, true);
                    // The recipe receives every incoming line in file order.
                    recipe.SetLines(incoming.Select(l => (l.StockItemId, l.Quantity, l.Unit, l.ConversionId, l.WastePercent)));
                    // Validate runs after the lines are set. If it throws, the exception leaves
                    // ApplyAsync and the transaction is never committed.
                    recipe.Validate(itemById);
                };
            }
        }
        // Counts distinct product and portion pairs, including recipes that were blocked by
        // errors.
        int recipeCount = entries.Where(r => r.Product is not null).Select(r => (r.Product!.Id, r.Portion?.Id)).Distinct().Count();
        notes.Add($"Sastavnica u fajlu: {recipeCount}, novih: {added}.");
        return rows;
    }

    /// <summary>
    /// The label is the conversion name when one was chosen, otherwise the explicit unit's symbol,
    /// and otherwise the item's base unit symbol.
    /// </summary>
    private static string UnitLabel(RecipeEntry entry)
    {
        if (entry.ConversionId is { } id) return entry.Item!.Conversions.First(x => x.Id == id).Name;
        return StockMath.Symbol(entry.Unit ?? entry.Item!.Unit);
    }

    /// <summary>
    /// Pairs the preview with the closures that ApplyAsync runs in order.
    /// </summary>
    private sealed record ImportPlan(ImportPreviewDto Preview, IReadOnlyList<Action> Actions);

    /// <summary>
    /// Mutable per-row state that a parser fills. A null Apply means there is nothing to write for
    /// the row.
    /// </summary>
    private sealed class ImportRowPlan
    {
        public ImportRowPlan(int rowNumber, string key)
        {
            RowNumber = rowNumber;
            Key = key;
        }

        public int RowNumber { get; }
        public string Key { get; set; }
        /// <summary>
        /// Defaults to Unchanged. Error rows keep this default, and ToDto overrides it.
        /// </summary>
        public ImportRowAction Action { get; set; } = ImportRowAction.Unchanged;
        public string? Summary { get; set; }
        public List<string> Errors { get; } = new();
        public List<string> Warnings { get; } = new();
        public System.Action? Apply { get; set; }

        /// <summary>
        /// Errors take precedence over the stored action.
        /// </summary>
        public ImportRowDto ToDto() =>
            new(RowNumber, Errors.Count > 0 ? ImportRowAction.Error : Action, Key, Summary, Errors, Warnings);
    }

    /// <summary>
    /// The parsed values of one recipe row, kept until all rows are grouped by product and portion.
    /// </summary>
    private sealed record RecipeEntry(TabularRow Row, ImportRowPlan Plan, Product? Product, ProductPortion? Portion,
        StockItem? Item, decimal Quantity, StockUnit? Unit, Guid? ConversionId, decimal Waste);
}
