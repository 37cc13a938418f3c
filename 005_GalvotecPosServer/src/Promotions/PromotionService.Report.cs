using System.Text.Json;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Execução das promoções durante o faturamento de um pedido (regras
/// itens-grátis, preço fixo e compre X ganhe Y) e relatório de efetividade.
/// </summary>
public sealed partial class PromotionService
{
    /// <summary>
    /// Relatório agregado de todas as promoções em um intervalo de datas:
    /// quantas vezes foi aplicada, desconto, brindes e um detalhe por regra.
    /// Também expõe a contagem de PEDIDOS distintos que usaram cada promoção
    /// (quantidade de vezes aplicada) e, para regras com janela de horário,
    /// estatísticas comparando os pedidos que caíram dentro da janela no
    /// período com os da mesma janela no período anterior, mais o "lift"
    /// (aumento percentual).
    /// </summary>
    public async Task<PromotionReportDto> ReportAsync(
        DateOnly? from, DateOnly? to, CancellationToken ct = default)
    {
        var businessDate = await clock.GetBusinessDateAsync(db, ct);
        var end = to ?? businessDate;
        var start = from ?? end.AddDays(-6);
        // A reversed range is swapped rather than rejected, so a request from the 10th to the 3rd
        // reports the 3rd to the 10th.
        if (start > end) (start, end) = (end, start);
        // Janela limitada a 1 ano — defesa contra relatórios longos demais que
        // travam o engine ao materializar todos os pedidos do período.
        if (end.DayNumber - start.DayNumber > 366)
            throw new Core.Common.DomainException("O intervalo do relatório não pode exceder 366 dias.");

        // Período anterior de mesma duração (para mostrar a variação).
        var days = end.DayNumber - start.DayNumber + 1;
        // The previous period has the same number of days and ends the day before start. For a
        // range of the 8th to the 14th, days is 7 and prevStart is the 1st, so the previous period
        // runs from the 1st to the 7th.
        var prevStart = start.AddDays(-days);

        // A single query covers both periods and is split in memory below. The range check above
        // limits how many orders it can load.
        var applied = await db.Orders.AsNoTracking()
            .Where(o => o.Status == OrderStatus.Closed
                        && o.BusinessDate >= prevStart && o.BusinessDate <= end
                        && !o.IsTrialSale)
            .Select(o => new { o.Id, o.BusinessDate, o.OpenedAt, o.TotalAmount, o.AppliedPromotionsJson })
            .ToListAsync(ct);

        // Current period only. These orders feed the usage counts and the in-window stats.
        var orders = applied
            .Where(o => o.BusinessDate >= start && o.BusinessDate <= end)
            .ToList();
        // The previous period ends strictly before start, so no order is counted in both lists.
        var prevOrders = applied
            .Where(o => o.BusinessDate >= prevStart && o.BusinessDate < start)
            .ToList();

        var redemptions = await Redemptions.AsNoTracking()
            .Where(r => r.Status == CouponRedemptionStatus.Confirmed
                        && r.BusinessDate >= start && r.BusinessDate <= end)
            .GroupBy(r => r.PromotionId)
            .Select(g => new { PromotionId = g.Key, Uses = g.Count() })
            .ToDictionaryAsync(x => x.PromotionId, x => x.Uses, ct);

        // Registra cada aplicação mesmo quando tem DESCONTO ZERO (um resgate
        // de pontos tem desconto zero por desenho), para a efetividade das
        // promoções contabilizar os usos reais: contagem de vezes aplicada,
        // unidades brindadas e valor dado de brinde. Pedidos sem promoção
        // aplicada registram o JSON "[]" na ordem — não entram em nada aqui.
        var statsByRule = new Dictionary<Guid, (
            string name, PromotionKind kind, int ordersCount, int times,
            decimal discount, decimal giftValue, decimal giftQuantity)>();
        var aggregatedOrders = 0;
        foreach (var o in orders)
        {
            var items = PromotionJson.ReadApplied(o.AppliedPromotionsJson);
            // An order with no applied promotions counts toward orders.Count but not toward
            // aggregatedOrders.
            if (items.Count == 0) continue;
            aggregatedOrders++;
            foreach (var p in items)
            {
                // The first entry for a rule seeds the zeroed tuple. Every later entry overwrites
                // name and kind with what that order stored.
                var prev = statsByRule.TryGetValue(p.PromotionId, out var s)
                    ? s
                    : (p.Name, p.Kind, 0, 0, 0m, 0m, 0m);
                var gifted = p.Lines.Where(l => l.GiftQuantity > 0).ToList();
                // ordersCount goes up by one for each entry in an order's list, while times adds
                // that entry's own application count.
                statsByRule[p.PromotionId] = (
                    p.Name,
                    p.Kind,
                    prev.Item3 + 1, // pedidos distintos que a usaram
                    prev.Item4 + p.Applications, // vezes aplicada
                    prev.Item5 + p.Amount,
                    prev.Item6 + gifted.Sum(l => l.Amount),
                    prev.Item7 + gifted.Sum(l => l.GiftQuantity));
            }
        }

        // Promoções ativas sem uso no período entram zeradas na listagem — sem
        // isso ficariam invisíveis aqui e o operador não saberia que estão paradas.
        var definitions = await Promotions.AsNoTracking().ToListAsync(ct);
        // Only active definitions are added with zeros. An inactive promotion still appears if
        // orders in the period used it.
        foreach (var p in definitions.Where(p => p.IsActive && !statsByRule.ContainsKey(p.Id)))
            statsByRule[p.Id] = (p.Name, p.Kind, 0, 0, 0m, 0m, 0m);

        // ── Comparativo de efetividade por janela de horário ───────────────
        // Para cada regra com dias/janelas de horário, separa os pedidos do
        // PERÍODO e os do período anterior que caíram dentro da janela e
        // compara quantidade, faturamento e ticket médio dos dois grupos. Usa a
        // mesma matemática da simulação no Manager (PromotionSchedule.IsActiveAt),
        // armada com os dias/janelas da regra e zerando as datas de vigência.
        var rows = new List<PromotionReportRowDto>();
        // Rows are sorted by largest discount first. Ties are sorted by name using the report
        // culture, and the comparison is case-sensitive.
        foreach (var (id, s) in statsByRule
                     .OrderByDescending(x => x.Value.discount)
                     .ThenBy(x => x.Value.name, StringComparer.Create(Turkish, false)))
        {
            PromotionWindowStatsDto? windowStats = null;
            var definition = definitions.FirstOrDefault(p => p.Id == id);
            if (definition is not null)
            {
                // If the stored rule JSON fails to parse, the row is still emitted, just with no
                // window stats.
                PromotionRule? rule = null;
                try
                {
                    rule = definition.ToRule();
                }
                catch (JsonException)
                {
                }

                if (rule is not null)
                {
                    var schedule = rule.Schedule;
                    if (schedule.TimeWindows.Count > 0 || schedule.Days.Count > 0)
                    {
                        // Clearing the validity dates keeps only the day and hour pattern. Without
                        // this, previous-period orders from before the promotion began would never
                        // match.
                        var pattern = schedule with { StartDate = null, EndDate = null };
                        // OpenedAt.DateTime is the clock time as recorded, with no offset
                        // conversion, which is what hour windows are compared against.
                        var inWindow = orders.Where(o => pattern.IsActiveAt(o.OpenedAt.DateTime)).ToList();
                        var prevInWindow = prevOrders.Where(o => pattern.IsActiveAt(o.OpenedAt.DateTime)).ToList();

                        // An empty group averages to 0 instead of dividing by zero. For example,
                        // three orders totalling 90 average 30.
                        var avgIn = inWindow.Count == 0 ? 0 : MoneyMath.Round(inWindow.Sum(o => o.TotalAmount) / inWindow.Count);
                        var avgPrev = prevInWindow.Count == 0 ? 0 : MoneyMath.Round(prevInWindow.Sum(o => o.TotalAmount) / prevInWindow.Count);

                        windowStats = new PromotionWindowStatsDto(
                            inWindow.Count,
                            inWindow.Sum(o => o.TotalAmount),
                            avgIn,
                            prevInWindow.Count,
                            prevInWindow.Sum(o => o.TotalAmount),
                            avgPrev,
                            Delta(inWindow.Sum(o => o.TotalAmount), prevInWindow.Sum(o => o.TotalAmount)),
                            Delta(avgIn, avgPrev));
                    }
                }
            }

            // A promotion with no redeemed coupons in the period reports 0 redemptions.
            rows.Add(new PromotionReportRowDto(
                id, s.name, s.kind, s.ordersCount, s.times,
                MoneyMath.Round(s.discount),
                MoneyMath.Round(s.giftValue),
                s.giftQuantity,
                redemptions.GetValueOrDefault(id),
                windowStats));
        }

        // The grand totals are summed from the already-rounded rows, so they match the visible row
        // values.
        return new PromotionReportDto(start, end, orders.Count, aggregatedOrders,
            MoneyMath.Round(rows.Sum(r => r.Discount)),
            MoneyMath.Round(rows.Sum(r => r.GiftValue)),
            rows.Sum(r => r.GiftQuantity),
            rows);
    }
}
