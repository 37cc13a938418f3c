/*
 * Holds one page of results and turns optional page inputs into valid values.
 */
namespace Galvotec.Pos.Contracts.Common;

public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Page, int PageSize, int TotalCount)
{
    /// <summary>
    /// Rounds up, so 101 items at page size 50 give 3 pages; a page size of 0 gives 0 pages.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 0;
    public bool HasNext => Page < TotalPages;
}
public static class Paging
{
    public const int DefaultPageSize = 50;
    public const int MaxPageSize = 200;

    /// <summary>
    /// Null inputs give page 1 and size 50; a size of 500 is clamped to 200.
    /// </summary>
    public static (int page, int pageSize) Normalize(int? page, int? pageSize) =>
        (Math.Max(1, page ?? 1), Math.Clamp(pageSize ?? DefaultPageSize, 1, MaxPageSize));
}
