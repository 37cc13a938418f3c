/*
 * Printing settings are kept as one JSON row in the integration settings table, with the
 * "Printing" configuration section as the fallback. Loading reads that row and falls back to
 * configuration when the row is absent or holds JSON null. Saving normalizes, validates and
 * upserts the same row. Every returned value is normalized and stamped with a Source telling
 * whether it came from the database or from configuration.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Printing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Printing;

public sealed class PrintingSettingsStore(IConfiguration configuration)
{
    private readonly IConfiguration _configuration = configuration;

    public async Task<PrintingSettingsDto> LoadAsync(PosDbContext db, CancellationToken ct)
    {
        // Read-only lookup, so change tracking is skipped.
        var row = await db.IntegrationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == PrintingSettingsMapper.SettingsKey, ct);

        if (row is null)
            return FromConfiguration();

        var parsed = System.Text.Json.JsonSerializer.Deserialize<PrintingSettingsDto>(row.ValueJson, PosJson.Options);
        return parsed is null
            ? FromConfiguration()
            : PrintingSettingsMapper.Normalize(parsed) with { Source = PrintingSettingsMapper.PersistedSource };
    }

    public PrintingSettingsDto FromConfiguration()
    {
        var section = _configuration.GetSection("Printing");
        var fromLibrary = section.Get<PrintingOptions>() ?? new PrintingOptions();
        return PrintingSettingsMapper.Normalize(PrintingSettingsMapper.FromLibrary(fromLibrary) with
        {
            PreviewOnly = section.GetValue<bool>(nameof(PrintingOptions.PreviewOnly)),
            BillShowsVat = section.GetValue<bool>(nameof(PrintingOptions.BillShowsVat), true),
            Source = PrintingSettingsMapper.FallbackSource,
        });
    }

    public async Task SaveAsync(
        PosDbContext db,
        PrintingSettingsDto settings,
        DateTimeOffset now,
        string? user,
        CancellationToken ct)
    {
        // Source is cleared so the origin label is never stored; LoadAsync stamps it on read.
        var normalized = PrintingSettingsMapper.Normalize(settings) with { Source = null };
        PrintingSettingsMapper.Validate(normalized);
        var json = System.Text.Json.JsonSerializer.Serialize(normalized, PosJson.Options);

        // Tracked here so changes from row.Set are picked up by SaveChangesAsync.
        var row = await db.IntegrationSettings
            .FirstOrDefaultAsync(x => x.Key == PrintingSettingsMapper.SettingsKey, ct);
        if (row is null)
            db.IntegrationSettings.Add(new IntegrationSetting(PrintingSettingsMapper.SettingsKey, json, now, user));
        else
            row.Set(json, now, user);

        await db.SaveChangesAsync(ct);
    }
}
