/*
 * Turns one item's daily consumption and purchase history into a purchase suggestion. Forecast
 * merges the days before the as-of date, removes outliers and weekday patterns, and takes a
 * weighted level from two recent windows. It then scales the level by weekday factors and last
 * year's seasonal ratio to get a target over review plus lead time, adds safety stock, and
 * subtracts stock on hand and in transit. Statistics supplies the consumption windows, chart
 * series, purchase rhythm and projected stockout. Confidence grades how reliable the result is,
 * and ForecastReason turns everything into the final reason text.
 */
namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>Алгоритъм: медианни сезонни фактори по ден от седмицата, претеглен level от два прозореца,
/// MAD чистка, сезонно отношение спрямо миналата година, S/s политика.</summary>
public static class PurchaseForecaster
{
    public static ItemForecast Forecast(ForecastInput input)
    {
        ForecastSettings s=input.Settings;
        DateOnly asOf=input.AsOf,yesterday=asOf.AddDays(-1);
        bool includeWaste=s.IncludeWasteInDemand;

        // Records on or after asOf are ignored, and records sharing a date are summed field by
        // field, so each date appears at most once.
        var byDate=new Dictionary<DateOnly,DailyConsumption>();
        foreach(DailyConsumption d in input.Daily)
        {
            if(d.Date>=asOf)continue;
            byDate[d.Date]=byDate.TryGetValue(d.Date,out DailyConsumption? c)?
                new DailyConsumption(d.Date,c.Sales+d.Sales,c.Comp+d.Comp,c.Waste+d.Waste):d;
        }

        // Without an explicit start, history begins at the earliest consumption or purchase date,
        // or at asOf when both are empty; a start after asOf is pulled back so historyDays is
        // never negative.
        DateOnly start=input.HistoryStart??byDate.Keys.Concat(input.Purchases.Select(p=>p.Date)).DefaultIfEmpty(asOf).Min();
        if(start>asOf)start=asOf;
        int historyDays=Math.Max(0,yesterday.DayNumber-start.DayNumber+1);

        // A day with no record counts as zero demand, not as missing; whether waste counts depends
        // on the settings.
        decimal Demand(DateOnly day)=>byDate.TryGetValue(day,out DailyConsumption? c)?c.Demand(includeWaste):decimal.Zero;
        // Days() runs newest first, so this keeps only the part of the pattern window that falls
        // inside the known history.
        var observedDays=Days(asOf,ForecastParameters.PatternWindowDays).Where(day=>day>=start&&day<=yesterday).ToList();
        var allDemand=observedDays.ToDictionary(d=>d,Demand);
        var notes=new List<ForecastNote>();

        bool enoughForSeasonality=observedDays.Count>=ForecastParameters.MinDaysForWeekday;
        // The preliminary factors use medians so that a single spike cannot skew a weekday before
        // the outliers are removed.
        decimal[] preliminary=enoughForSeasonality?WeekdayFactors(allDemand,useMedian:true):Ones();

        decimal Deseasonalized(KeyValuePair<DateOnly,decimal> kv)=>Deseasonalize(kv.Value,preliminary[ForecastMath.WeekdayIndex(kv.Key)]);

        var cleaned=new Dictionary<DateOnly,decimal>(allDemand);
        int outliers=0;
        if(observedDays.Count>=ForecastParameters.MinDaysForOutliers)
        {
            // Медиана и MAD върху десезонализираното търсене: outlier не е „неделя с 0“.
            var deseasoned=allDemand.ToDictionary(kv=>kv.Key,Deseasonalized);
            List<decimal> residuals=deseasoned.Values.ToList();
            decimal center=ForecastMath.Median(residuals)!.Value,mad=ForecastMath.Mad(residuals)!.Value;
            if(mad>decimal.Zero)
            {
                // Any value outside center ± radius is clipped to the nearer edge and multiplied
                // back by its weekday factor; the lower edge never goes below zero. When MAD is
                // zero, nothing is clipped.
                decimal radius=4.4478m*mad;
                decimal low=Math.Max(decimal.Zero,center-radius),high=center+radius;
                foreach((DateOnly d,decimal x) in deseasoned)
                {
                    decimal factor=preliminary[ForecastMath.WeekdayIndex(d)];
                    if(factor<=decimal.Zero)continue;
                    if(x<low||x>high)
                    {
                        cleaned[d]=ForecastMath.Clamp(x,low,high)*factor;
                        outliers++;
                    }
                }
            }
        }
        if(outliers>0)notes.Add(ForecastNote.OutliersClipped);

        // Final factors come from the cleaned series and use means instead of medians.
        decimal[] weekday=enoughForSeasonality?WeekdayFactors(cleaned,useMedian:false):Ones();
        if(!enoughForSeasonality)notes.Add(ForecastNote.WeekdayUnavailable);

        // Averages deseasonalized cleaned demand for the days that lie fromDaysAgo to toDaysAgo
        // before asOf, both ends included, skipping days outside history and weekdays whose factor
        // is zero.
        decimal? WindowMean(int fromDaysAgo,int toDaysAgo)
        {
            var values=new List<decimal>();
            for(int k=fromDaysAgo;k<=toDaysAgo;k++)
            {
                DateOnly d=asOf.AddDays(-k);
                if(d<start||d>yesterday)continue;
                decimal factor=weekday[ForecastMath.WeekdayIndex(d)];
                if(factor<=decimal.Zero)continue;
                values.Add(Deseasonalize(cleaned.TryGetValue(d,out decimal c)?c:Demand(d),factor));
            }
            return ForecastMath.Mean(values);
        }

        decimal? mean1=WindowMean(1,ForecastParameters.RecentWindowDays),mean2=WindowMean(ForecastParameters.RecentWindowDays+1,ForecastParameters.LevelWindowDays);
        // When one window has no mean, the other is used alone; when both lack one, level is zero.
        // Otherwise the recent and the older window are blended with their weights.
        decimal level=mean1 is null?mean2??decimal.Zero:mean2 is null?mean1.Value:
            ForecastParameters.RecentWeight*mean1.Value+ForecastParameters.PreviousWeight*mean2.Value;

        // σ на десезонализираното (изчистено) търсене за последните 30 дни.
        var residualList=Days(asOf,30).Where(d=>d>=start&&d<=yesterday).Where(d=>weekday[ForecastMath.WeekdayIndex(d)]>decimal.Zero)
            .Select(d=>Deseasonalize(cleaned.TryGetValue(d,out decimal c)?c:Demand(d),weekday[ForecastMath.WeekdayIndex(d)])).ToList();
        decimal? sigma=residualList.Count<ForecastParameters.MinDaysForSigma?null:ForecastMath.StdDev(residualList);

        // Сезонност: 30-дневните средни от миналата година спрямо годишното средно,
        // ограничени [0.5;2.0]; отношението им умножава целта и предпазния запас.
        decimal? currentDaily=null,previousDaily=null;
        decimal seasonMultiplier=decimal.One;
        bool seasonUsable=false;
        if(historyDays>=ForecastParameters.MinDaysForSeason)
        {
            // A supplied yearly total replaces the summed last 365 days; either way it is divided
            // by 365.
            decimal yearlyMean=(input.YearDemandTotal??SumDemand(asOf.AddDays(-365),yesterday,Demand))/365m;
            if(yearlyMean>decimal.Zero)
            {
                // currentMean covers last year's 30 days from the same date forward (asOf−365 to
                // asOf−336); previousMean covers the 30 days before those.
                decimal currentMean=SumDemand(asOf.AddDays(-365),asOf.AddDays(-336),Demand)/30m;
                decimal previousMean=SumDemand(asOf.AddDays(-395),asOf.AddDays(-366),Demand)/30m;
                decimal current=ForecastMath.Clamp(currentMean/yearlyMean,ForecastParameters.SeasonMin,ForecastParameters.SeasonMax);
                decimal previous=ForecastMath.Clamp(previousMean/yearlyMean,ForecastParameters.SeasonMin,ForecastParameters.SeasonMax);
                currentDaily=Math.Round(current,4,MidpointRounding.AwayFromZero);
                previousDaily=Math.Round(previous,4,MidpointRounding.AwayFromZero);
                // Example: last year's upcoming month at 1.2 of the yearly mean and the month
                // before at 0.8 gives 1.2/0.8 = 1.5, which fits inside the clamp.
                seasonMultiplier=Math.Round(ForecastMath.Clamp(current/previous,ForecastParameters.SeasonMin,ForecastParameters.SeasonMax),4,MidpointRounding.AwayFromZero);
                seasonUsable=true;
            }
        }
        if(!seasonUsable)notes.Add(ForecastNote.SeasonUnavailable);

        // Passes the daily forecast for day asOf+k so that Statistics can project when current
        // stock runs out.
        ItemStatistics stats=Statistics(input,asOf,start,historyDays,byDate,
            day=>day>=start&&day<=yesterday,k=>level*weekday[ForecastMath.WeekdayIndex(asOf.AddDays(k))]*seasonMultiplier,level);

        int minLead=0;
        // Lead time is never negative.
        int leadTime=Math.Max(minLead,input.LeadTimeDays??s.DefaultLeadTimeDays);
        decimal? rhythm=stats.RhythmDays;
        if(input.Purchases.Count==0)notes.Add(ForecastNote.NoPurchases);
        if(rhythm is null)notes.Add(ForecastNote.RhythmUnknown);
        // A positive override wins; otherwise the purchase rhythm, or the default coverage, is
        // rounded up to at least one day. Example: rhythm 6.5 with lead time 2 gives review 7 and
        // coverage 9.
        int review=input.ReviewDaysOverride is {} rd&&rd>0?rd:(int)Math.Max(1m,Math.Ceiling(rhythm??s.DefaultCoverageDays));
        int coverage=review+leadTime;
        decimal recentDemand=stats.Last30.Demand;
        bool newItem=historyDays<ForecastParameters.NewItemDays;
        // noConsumption applies only to items past the new-item threshold whose last 30-day window
        // shows no demand.
        bool noConsumption=historyDays>=ForecastParameters.NewItemDays&&recentDemand<=0m;
        if(newItem)notes.Add(ForecastNote.NewItem);
        if(noConsumption)notes.Add(ForecastNote.NoConsumption);

        // S/s политика: S е сезонната цел за покритието; s е предпазният запас.
        bool levelUsable=!newItem&&!noConsumption&&level>decimal.Zero;
        decimal target=0m;
        if(levelUsable)
        {
            // The target adds up each forecast day, starting today, so weekdays with stronger
            // demand weigh more.
            for(int k=0;k<coverage;k++)target+=level*weekday[ForecastMath.WeekdayIndex(asOf.AddDays(k))]*seasonMultiplier;
        }
        target=StockMath.Qty(target);
        decimal min=input.MinQuantity is {} moq&&moq>0m?moq:decimal.Zero;
        decimal safety;
        if(!levelUsable)safety=min;
        else if(sigma is {} sg)safety=ForecastMath.ZScore(s.ServiceLevelPercent)*sg*seasonMultiplier*ForecastMath.Sqrt(Math.Max(1,leadTime));
        else {safety=min;notes.Add(ForecastNote.SafetyFromMinimum);}
        // The minimum quantity also acts as a floor on safety stock.
        safety=StockMath.Qty(Math.Max(safety,min));

        decimal onHand=input.OnHand;
        // A negative in-transit quantity is treated as zero, so it can never raise the need.
        decimal inTransit=Math.Max(0m,input.InTransit);
        if(inTransit>0m)notes.Add(ForecastNote.InTransitDeducted);
        if(input.MinQuantity is {} mq&&onHand<=mq)notes.Add(ForecastNote.BelowMinimum);

        // Нужното количество се закръгля нагоре до опаковка.
        decimal needUnits=StockMath.Qty(Math.Max(0m,target+safety-onHand-inTransit));
        decimal suggested=ForecastMath.RoundUp(needUnits,input.Pack,input.Unit);
        decimal? suggestedPacks=null;
        // Packs are reported only for a positive suggestion with a positive pack factor;
        // RoundedToPack is noted only when rounding changed the quantity.
        if(suggested>0m&&input.Pack is {Factor:>0m}packForCount)
        {
            suggestedPacks=suggested/packForCount.Factor;
            if(suggested!=needUnits)notes.Add(ForecastNote.RoundedToPack);
        }

        ForecastConfidence confidence=Confidence(historyDays,rhythm,level,sigma,levelUsable);
        var predicted=new DemandForecast(StockMath.Qty(level),sigma is null?null:StockMath.Qty(sigma.Value),
            weekday.Select(f=>Math.Round(f,4,MidpointRounding.AwayFromZero)).ToList(),enoughForSeasonality,
            currentDaily,previousDaily,seasonMultiplier,seasonUsable,outliers);
        var suggestion=new PurchaseSuggestion(coverage,leadTime,review,target,safety,onHand,inTransit,needUnits,suggested,
            input.Pack,suggestedPacks,confidence,notes.Distinct().OrderBy(n=>n).ToList(),string.Empty);
        string reason=ForecastReason.Build(input,stats,predicted,suggestion);
        return new ItemForecast(stats,predicted,suggestion with {Reason=reason});
    }

    private static ItemStatistics Statistics(ForecastInput input,DateOnly asOf,DateOnly start,int historyDays,
        IReadOnlyDictionary<DateOnly,DailyConsumption> byDate,Func<DateOnly,bool> observed,Func<int,decimal> dailyForecast,decimal level)
    {
        bool includeWaste=input.Settings.IncludeWasteInDemand;
        // Sums the last `days` days before asOf. Days inside history with no record still count
        // toward observedDays, so the average is demand per observed day, and zero when no day is
        // observed.
        ConsumptionWindow Window(int days)
        {
            decimal sales=0m,comp=0m,waste=0m,demand=0m;int observedDays=0;
            for(int k=1;k<=days;k++)
            {
                DateOnly d=asOf.AddDays(-k);if(!observed(d))continue;observedDays++;
                if(byDate.TryGetValue(d,out DailyConsumption? c)){sales+=c.Sales;comp+=c.Comp;waste+=c.Waste;demand+=c.Demand(includeWaste);}
            }
            return new ConsumptionWindow(days,observedDays,StockMath.Qty(sales),StockMath.Qty(comp),StockMath.Qty(waste),StockMath.Qty(demand),
                observedDays==0?decimal.Zero:StockMath.Qty(demand/observedDays));
        }

        // Дневен график на търсенето с контекст от миналата година (364 дни назад).
        var series=new List<ConsumptionPoint>();
        // The series runs from oldest to newest and always has at least one point.
        for(int k=Math.Max(1,input.SeriesDays);k>=1;k--)
        {
            DateOnly d=asOf.AddDays(-k),prior=d.AddDays(-364);
            // The prior value is null when that day is outside history, and zero when it is inside
            // history but has no record.
            decimal? ly=!observed(prior)?null:
                byDate.TryGetValue(prior,out DailyConsumption? pc)?StockMath.Qty(pc.Demand(includeWaste)):decimal.Zero;
            series.Add(byDate.TryGetValue(d,out DailyConsumption? c)
                ?new ConsumptionPoint(d,StockMath.Qty(c.Sales),StockMath.Qty(c.Comp),StockMath.Qty(c.Waste),
                    StockMath.Qty(c.Demand(includeWaste)),observed(d),ly)
                :new ConsumptionPoint(d,0m,0m,0m,0m,observed(d),ly));
        }

        // Дни между приходите: медиана на интервалите между датите на последните доставки.
        var purchases=input.Purchases.GroupBy(p=>p.Date).Select(g=>(Date:g.Key,Qty:g.Sum(p=>p.StockQuantity))).OrderBy(x=>x.Date).ToList();
        decimal? rhythm=null;
        // The last 11 purchase dates give up to 10 intervals in days.
        var tail=purchases.TakeLast(11).ToList();
        if(tail.Count>=ForecastParameters.MinPurchasesForRhythm)rhythm=ForecastMath.Median(tail.Zip(tail.Skip(1),(a,b)=>(decimal)(b.Date.DayNumber-a.Date.DayNumber)));
        decimal? typicalQty=ForecastMath.Median(tail.TakeLast(ForecastParameters.RhythmLookbackPurchases).Select(x=>x.Qty));

        // Ties on date are broken by document code with ordinal comparison, so the order and the
        // price deltas are deterministic.
        var history=input.Purchases.OrderBy(p=>p.Date).ThenBy(p=>p.DocumentCode,StringComparer.Ordinal).ToList();
        var entries=new List<PurchaseHistoryEntry>(history.Count);
        for(int i=0;i<history.Count;i++)
        {
            // Percentage change from the previous entry's unit cost, rounded to one decimal;
            // example 10 → 11 gives 10.0. It is null for the first entry or when the previous cost
            // is not positive.
            decimal? delta=i>0&&history[i-1].UnitCost>decimal.Zero?
                Math.Round((history[i].UnitCost-history[i-1].UnitCost)/history[i-1].UnitCost*100m,1,MidpointRounding.AwayFromZero):null;
            entries.Add(new PurchaseHistoryEntry(history[i],delta));
        }
        // Shown newest first.
        var lastPurchases=entries.AsEnumerable().Reverse().Take(ForecastParameters.LastPurchasesShown).ToList();

        DateOnly? currentStockoutDate=null;int? currentStockoutDays=null;
        // Stock at or below zero counts as out of stock today, at day 0.
        if(input.OnHand<=decimal.Zero)
        {currentStockoutDate=asOf;currentStockoutDays=0;}
        else if(level>decimal.Zero)
        {
            decimal inventory=input.OnHand;
            // Subtracts the forecast day by day and records the first day stock reaches zero; if
            // that never happens within MaxDepletionDays, no date is set.
            for(int k=0;k<ForecastParameters.MaxDepletionDays;k++)
            {
                inventory-=dailyForecast(k);
                if(inventory<=decimal.Zero){currentStockoutDate=asOf.AddDays(k);currentStockoutDays=k;break;}
            }
        }

        return new ItemStatistics(lastPurchases,Window(15),Window(30),series,rhythm,purchases.Count,typicalQty==null?null:StockMath.Qty(typicalQty.Value),
            currentStockoutDate,currentStockoutDays,historyDays);
    }

    private static ForecastConfidence Confidence(int historyDays,decimal? rhythm,decimal level,decimal? sigma,bool usable)
    {
        if(!usable)return ForecastConfidence.Low;
        // Coefficient of variation: sigma over level, for example 3/10 = 0.3. It is null when
        // sigma is unknown or level is not positive.
        decimal? cv=sigma is {} sg&&level>0m?sg/level:null;
        if(historyDays>=28&&rhythm is not null
            &&cv is {} coeff1&&coeff1<=0.5m) return ForecastConfidence.High;
        // Medium accepts an unknown variation but rejects a coefficient above 1.0.
        if(historyDays>=14
            &&(cv is not {} coeff2||coeff2<=1.0m)) return ForecastConfidence.Medium;
        return ForecastConfidence.Low;
    }

    /// <summary>
    /// Yields the `count` days before asOf, newest first; asOf itself is excluded.
    /// </summary>
    private static IEnumerable<DateOnly> Days(DateOnly asOf,int count)
    {for(int k=1;k<=count;k++)yield return asOf.AddDays(-k);}

    /// <summary>
    /// Both ends are inclusive, so asOf−365 to asOf−336 covers 30 days.
    /// </summary>
    private static decimal SumDemand(DateOnly from,DateOnly to,Func<DateOnly,decimal> demand)
    {
        decimal b=decimal.Zero;
        for(DateOnly d=from;d<=to;d=d.AddDays(1))b+=demand(d);
        return b;
    }

    // Мултипликативна десезонализация; при фактор <= 0 стойността остава непроменена.
    private static decimal Deseasonalize(decimal value,decimal factor)=>factor>decimal.Zero?value/factor:value;
    /// <summary>
    /// Neutral factors: dividing by 1 leaves values unchanged.
    /// </summary>
    private static decimal[] Ones()=>Enumerable.Repeat(1m,7).ToArray();

    // Фактори по ден от седмицата, нормализирани към средно 1.00; useMedian=false използва средно аритметично.
    // При нулево средно медианата отстъпва на средното, а то — на единици.
    internal static decimal[] WeekdayFactors(IReadOnlyDictionary<DateOnly,decimal> values,bool useMedian)
    {
        decimal[] raw=new decimal[7];
        for(int i=0;i<7;i++)
        {
            // A weekday with no values gets a raw factor of 0, and later deseasonalizing skips
            // that weekday.
            List<decimal> xs=[..values.Where(kv=>ForecastMath.WeekdayIndex(kv.Key)==i).Select(kv=>kv.Value)];
            raw[i]=xs.Count==0?0m:useMedian?ForecastMath.Median(xs)!.Value:xs.Average();
        }
        decimal mean=raw.Average();
        if(mean<=decimal.Zero)return useMedian?WeekdayFactors(values,useMedian:false):Ones();
        // Example: raw values 2,2,2,2,2,4,0 average 2, which gives factors 1,1,1,1,1,2,0.
        return raw.Select(v=>v/mean).ToArray();
    }
}
