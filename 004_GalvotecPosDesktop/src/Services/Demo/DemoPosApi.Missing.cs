using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Contracts.Reports;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// <see cref="IPosApi"/> members that no demo piece carried, written in the style of their
/// neighbours (CopyAreaAsync, SetReservationStatus, CloseOrderAsync, the display media list).
/// </summary>
public sealed partial class DemoPosApi
{
    public Task<AreaDto> QuickTablesAsync(QuickTablesRequest request, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        Run(() =>
        {
            RequirePerm(Permission.ManageFloor);
            OpenDayGuard();
            return Idem(idem, () =>
            {
                // An existing area gets the tables appended; without one a new area is opened under
                // the given name.
                var areaId = request.AreaId ?? Area(request.AreaName?.Trim() ?? string.Empty,
                    (yri.Values.Where(x => x.IsActive).Select(x => x.SortOrder).DefaultIfEmpty(-1).Max()) + 1).Id;
                if (!yri.TryGetValue(areaId, out var area) || !area.IsActive)
                    throw Err(U.Err_NotFound, U.Off_AreaNotFound, HttpStatusCode.NotFound);
                var sort = yrj.Values.Where(t => t.AreaId == areaId).Select(t => t.SortOrder).DefaultIfEmpty(0).Max();
                for (int i = 0; i < request.TableCount; i++)
                    AddTable(areaId, FloorTemplates.TableName(request.Prefix, request.StartNumber + i), sort + i + 1, request.Capacity);
                return Clone(yri[areaId]);
            });
        }, ct);

    public Task<ReservationDto> ArriveReservationAsync(Guid id, CancellationToken ct = default) =>
        SetReservationStatus(id, "rz.arrive", ReservationStatus.Arrived);

    public async Task<CloseOrderOutcome> CloseOrderWithJobAsync(Guid orderId, IdempotencyToken? idem = null, CancellationToken ct = default)
        // The demo prints the receipt on the spot, so a close never leaves a fiscal job behind.
        => new(await CloseOrderAsync(orderId, ct), null);

    public Task<byte[]> GetCustomerDisplayMediaAsync(Guid id, CancellationToken ct = default) =>
        Run(() => _demoDisplayMedia.FirstOrDefault(m => m.Dto.Id == id).Item2
            ?? throw new ApiException(HttpStatusCode.NotFound, "NotFound", "Medya bulunamadı.", null, null), ct);

    public Task<BusinessDayDto> PrintEndOfDayAsync(DateOnly? businessDate, CancellationToken ct = default) =>
        Run(() =>
        {
            // Without a date the latest closed day is printed.
            var day = yhz.Where(d => businessDate is null || d.Date == businessDate).OrderBy(d => d.Date).LastOrDefault()
                ?? throw new ApiException(HttpStatusCode.NotFound, "NotFound", "Gün sonu bulunamadı.", null, null);
            PrintDocument("Z Raporu", "eod", $"Gün sonu {day.Date:dd.MM.yyyy}");
            return day;
        }, ct);
}
