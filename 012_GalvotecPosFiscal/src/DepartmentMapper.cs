using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>
/// KDV oranlarını ÖKC departman numaralarına eşleyen yardımcı sınıf.
///
/// Dokümandaki örnek dağılım: 1 → %1, 2 → %10, 3 → %20. Firmaya göre değişebilir,
/// o yüzden dışarıdan verilebilir.
/// </summary>
public sealed class DepartmentMapper
{
    public static IReadOnlyList<DepartmentMapping> Default { get; } =
    [
        new DepartmentMapping { VatRate = 1m,  DepartmentNo = 1 },
        new DepartmentMapping { VatRate = 10m, DepartmentNo = 2 },
        new DepartmentMapping { VatRate = 20m, DepartmentNo = 3 },
    ];

    private readonly IReadOnlyList<DepartmentMapping> _mappings;

    public DepartmentMapper(IEnumerable<DepartmentMapping>? mappings = null)
    {
        // A null or empty list falls back to Default, so the mapper always has at least one
        // mapping.
        _mappings = (mappings?.ToList() is { Count: > 0 } list) ? list : Default;
    }

    public IReadOnlyList<DepartmentMapping> Mappings => _mappings;

    /// <summary>
    /// Çağıran kendi kararını (DepartmentNo/Category) koyduysa ona uy; yoksa
    /// kademeli arama: hem kategori hem oran uyanı → yalnız oran uyanı.
    /// </summary>
    public bool TryResolve(FiscalLine line, out int departmentNo)
    {
        // A department set by the caller wins even if its rate is not mapped.
        if (line.DepartmentNo is { } explicitNo)
        {
            departmentNo = explicitNo;
            return true;
        }

        // A line with a category first looks for a mapping matching both rate and category,
        // case-insensitively. If none matches, it falls back to a rate-only mapping whose Category
        // is null. A categorised mapping is never used for a line without a category.
        var hit = (line.Category is null
                       ? null
                       : _mappings.FirstOrDefault(m => m.VatRate == line.VatRate &&
                                                      string.Equals(m.Category, line.Category, StringComparison.OrdinalIgnoreCase)))
                  ?? _mappings.FirstOrDefault(m => m.VatRate == line.VatRate && m.Category is null);

        // Zero is only a placeholder; callers must check the return value.
        departmentNo = hit?.DepartmentNo ?? 0;
        return hit is not null;
    }

    /// <exception cref="FiscalException">Eşleşme yoksa — sessizce yanlış departmana düşürmemek için.</exception>
    public int Resolve(FiscalLine line)
    {
        if (TryResolve(line, out var no))
            return no;

        throw new FiscalException(FiscalErrorCode.VatRateNotMapped,
            $"%{line.VatRate} KDV oranı için ÖKC departmanı tanımlı değil (satır: {line.Name}).");
    }
}
