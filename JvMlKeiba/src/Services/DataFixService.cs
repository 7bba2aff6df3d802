/*
 * Keeps an ordered catalog of one-time data repairs. Each repair has an id, a display name, a
 * check for whether there is any data to repair, and a routine that rebuilds stored data and
 * returns a message. Applied ids are recorded in DataStateRepository, so Pending lists only the
 * repairs not yet recorded, in catalog order. SettleWithoutTarget marks repairs with nothing to
 * repair as applied and returns the rest, which stay pending until MarkApplied is called for each
 * one. The routines rebuild derived data and statistics either for clusters of affected race dates
 * or year by year over the whole stored range, and return an empty string when they did nothing.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

public sealed class DataFixService
{
    private readonly DataStateRepository _state;

    /// <summary>
    /// Built once in the constructor; its order decides the order returned by Pending and
    /// SettleWithoutTarget.
    /// </summary>
    private readonly IReadOnlyList<DataFix> _all;

    public DataFixService(DataStateRepository state, AppServices app)
    {
        _state = state;
        // Each check is passed as a delegate, so it runs only when SettleWithoutTarget calls it,
        // not here. The RI repair needs both derived entries and an RI table before it counts as
        // having a target.
        _all = [
            new DataFix(
                "20261111-chokyoshi-cancelled-race",
                "調教師統計の再作成",
                app.ChokyoshiAnalytics.HasAnyAnalytics,
                progress => RecomputeChokyoshi(app.ChokyoshiAnalytics, progress)),
            new DataFix(
                "20261111-cancelled-race-entries",
                "中止のレースの計算データの再作成",
                app.RaceUmaDerived.HasAnyDerived,
                progress => RecomputeCancelledRaceDays(app, progress)),
            new DataFix(
                "20261115-jra-only-pagerank-kyakushitsu",
                "PageRank と騎手の脚質統計の再作成",
                app.RaceUmaDerived.HasAnyDerived,
                progress => RecomputeJraOnly(app, progress)),
            new DataFix(
                "20261116-zensou-chakudosu",
                "前走と着度数の決まりでの計算データの再作成",
                app.RaceUmaDerived.HasAnyDerived,
                progress => RecomputeZensouChakudosu(app, progress)),
            new DataFix(
                "20261116-ri-kouchaku",
                "RI・FI・LI・レースレベルの再作成",
                () => app.RaceUmaDerived.HasAnyDerived() && app.Ri.GetTable() != null,
                progress => RecomputeRi(app, progress)),
            new DataFix(
                "20261119-maru-mark",
                "印の丸の文字をそろえる",
                () => app.UmaMark.Count() > 0 || app.RaceComment.Count() > 0,
                progress => ReplaceMaru(app, progress),
                Silent: true),
        ];
    }

    /// <summary>未適用の修正（一覧の順）</summary>
    public IReadOnlyList<DataFix> Pending() =>
        [.. _all.Where(f => !_state.IsFixApplied(f.Id))];

    /// <summary>対象になるデータの無い修正は、通知を出さずに済んだことにする</summary>
    public IReadOnlyList<DataFix> SettleWithoutTarget()
    {
        var shown = new List<DataFix>();
        foreach (var fix in Pending())
        {
            // A repair is settled without running its routine only when its check returns false;
            // repairs that find data are left pending.
            if (fix.HasTarget()) shown.Add(fix);
            else MarkApplied(fix);
        }
        return shown;
    }

    public void MarkApplied(DataFix fix) => _state.MarkFixApplied(fix.Id);

    // ===== 修正の中身 =====

    /// <summary>印の丸（○と似ている〇）を記号の丸（○）にそろえる。探索条件の丸も合わせる</summary>
    private static string ReplaceMaru(AppServices app, Action<string> progress)
    {
        progress("印の丸の文字をそろえています");
        var mark = app.UmaMark.ReplaceMark("〇", "○");
        var race = app.RaceComment.ReplaceMark("〇", "○");

        // 探索条件の選んでいる印も合わせる
        var cfg = Store.AppConfig.Instance;
        // The config is rewritten and saved only when the selected filter marks still contain the
        // old circle character; Distinct drops any duplicates left after each mark is normalized.
        if (cfg.RaceListFilterMarks.Contains("〇"))
        {
            cfg.RaceListFilterMarks = [.. cfg.RaceListFilterMarks.Select(YosouMark.Normalize).Distinct()];
            cfg.Save();
        }
        // Returns an empty string when the two replacement counts add up to zero.
        return mark + race == 0 ? ""
            : $"印の丸を記号の「{"○"}」にそろえました（予想印 {mark:#,0} 件・レースの印 {race:#,0} 件）";
    }

    private static string RecomputeChokyoshi(ChokyoshiAnalyticsService service, Action<string> progress)
    {
        var days = service.FindDatesMissingCancelledChokyoshi(progress);
        // Affected days are grouped by Ranges, so nearby days are rebuilt with one call per range
        // instead of one per day.
        foreach (var (from, to) in Ranges(days))
            service.SaveByRaceDateRange(from, to, progress, null);
        return days.Count == 0 ? ""
            : $"中止のレースのあった {days.Count:0} 日の調教師統計を再作成しました";
    }

    /// <summary>中止のレースにぶら下がった計算データ・結果の集約を作り直す</summary>
    private static string RecomputeCancelledRaceDays(AppServices app, Action<string> progress)
    {
        var days = app.RaceUmaDerived.FindDatesMissingCancelledEntries(progress);
        foreach (var (from, to) in Ranges(days))
        {
            // Derived entries are rebuilt before the downstream aggregations, and those
            // aggregations follow over the same range in this order.
            app.RaceUmaDerived.SaveByRaceDateRange(from, to, progress, null);
            // 下流の結果の集約も同じ日の幅で作り直す
            app.KishuAnalytics.SaveByRaceDateRange(from, to, progress, null);
            app.KishuKyakushitsuAnalytics.SaveByRaceDateRange(from, to, progress, null);
            app.HanshokuAnalytics.SaveByRaceDateRange(from, to, progress, null);
            app.CourseAnalytics.SaveByRaceDateRange(from, to, progress, null);
            app.GraphPagerank.SaveByRaceDateRange(from, to, progress, null);
        }
        return days.Count == 0 ? ""
            : $"中止のレースのあった {days.Count:0} 日の計算データを再作成しました";
    }

    /// <summary>データの全期間について、PageRank と騎手の脚質の集約を作り直す</summary>
    private static string RecomputeJraOnly(AppServices app, Action<string> progress)
    {
        // With no stored race date range, nothing is rebuilt and the result is empty. Otherwise
        // each aggregation covers the whole range in a single call.
        if (app.RaceDayWork.FindRaceDateRange() is not var (from, to)) return "";
        var page = app.GraphPagerank.SaveByRaceDateRange(from, to, progress, null);
        var rank = app.KishuKyakushitsuAnalytics.SaveByRaceDateRange(from, to, progress, null);
        return $"PageRank（{page.DateCount:0} 日）と騎手の脚質統計（{rank.DateCount:0} 日）を再作成しました";
    }

    /// <summary>出走馬派生データと騎手・調教師・父・母父・コース別の統計を、年ごとに全期間作り直す</summary>
    private static string RecomputeZensouChakudosu(AppServices app, Action<string> progress)
    {
        // The stored range is split into calendar years, and each year runs the five rebuilds in
        // this order, with derived entries first.
        var years = ForEachYear(app, (from, to) =>
        {
            app.RaceUmaDerived.SaveByRaceDateRange(from, to, progress, null);
            app.KishuAnalytics.SaveByRaceDateRange(from, to, progress, null);
            app.ChokyoshiAnalytics.SaveByRaceDateRange(from, to, progress, null);
            app.HanshokuAnalytics.SaveByRaceDateRange(from, to, progress, null);
            app.CourseAnalytics.SaveByRaceDateRange(from, to, progress, null);
        });
        return years == 0 ? ""
            : $"{years:0} 年分の出走馬派生データと、騎手・調教師・父・母父・コース別の統計を再作成しました";
    }

    /// <summary>RI・FI・LI（テーブルのあるもの）とレースレベルを、年ごとに全期間作り直す</summary>
    private static string RecomputeRi(AppServices app, Action<string> progress)
    {
        var years = ForEachYear(app, (from, to) =>
        {
            // RI kinds without a table are skipped, and race level is rebuilt after the RI kinds
            // of the same year.
            foreach (var kind in JvMlKeiba.Domain.Ri.RiKinds.All)
                if (app.RiOf(kind).GetTable() != null)
                    app.RiOf(kind).SaveByRaceDateRange(from, to, progress, null);
            app.RaceLevel.SaveByRaceDateRange(from, to, progress, null);
        });
        return years == 0 ? ""
            : $"{years:0} 年分の RI・FI・LI とレースレベルを再作成しました";
    }

    /// <summary>データの期間を年ごとに切って <paramref name="action"/> を呼ぶ。処理した年数を返す</summary>
    private static int ForEachYear(AppServices app, Action<string, string> action)
    {
        // Returns 0 and never calls the action when there is no stored race date range.
        if (app.RaceDayWork.FindRaceDateRange() is not var (from, to)) return 0;

        var count = 0;
        // Years come from the first four characters of the yyyyMMdd bounds. For 20150315 to
        // 20170610 the calls are 20150315–20151231, 20160101–20161231 and 20170101–20170610, and 3
        // is returned.
        for (var year = int.Parse(from[..4], System.Globalization.CultureInfo.InvariantCulture);
             year <= int.Parse(to[..4], System.Globalization.CultureInfo.InvariantCulture); year++)
        {
            // An ordinal comparison matches date order because both strings are eight digits. Only
            // the first and last years are clipped to the range bounds.
            var yearFrom = string.CompareOrdinal(year + "0101", from) < 0 ? from : year + "0101";
            var yearTo = string.CompareOrdinal(year + "1231", to) > 0 ? to : year + "1231";
            action(yearFrom, yearTo);
            count++;
        }
        return count;
    }

    /// <summary>直前の日から 30 日以内の日は一つの幅にまとめる</summary>
    internal static IEnumerable<(string From, string To)> Ranges(IReadOnlyList<string> dates)
    {
        string? from = null, last = null;
        foreach (var d in dates)
        {
            // A date joins the current range when Date8.Days from the previous date to it is at
            // most 30. Gaps are measured from the last date, not from the start of the range, so a
            // range can span more than 30 days. If Date8.Days reports 19 and then 41 for dates A,
            // B, C, the result is (A, B) and (C, C).
            if (from != null && Date8.Days(last!, d) <= 30) last = d;
            else
            {
                if (from != null) yield return (from, last!);
                from = last = d;
            }
        }
        // Yields the last open range; an empty list yields nothing.
        if (from != null) yield return (from, last!);
    }
}
