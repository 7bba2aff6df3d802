/*
 * Answers how far processing has got. HasComputed checks whether a ComputedStore table holds any
 * row for a date. The Find* methods read completion timestamps that JvDataStore.State keeps per
 * step or import kind and date. SaveComputed is the only writer, passing dates straight through to
 * State.RecordComputed.
 */
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// どこまで実行したかの記録を JvDataStore.State と ComputedStore から引くための窓口。
///
/// ● 状態の記録そのものは State.Record* が行う。
/// </summary>
public sealed class WorkStateRepository
{
    private readonly JvDataStore _store;
    private readonly ComputedStore _computed;

    public WorkStateRepository(JvDataStore store, ComputedStore computed)
    {
        _store = store;
        _computed = computed;
    }

    /// <summary>
    /// その日付の計算結果がComputedStoreにあるか
    /// </summary>
    public bool HasComputed(ComputedKind kind, string date)
    {
        // Each ComputedKind maps to its own table. Any kind not listed falls to the default and
        // returns false, so a new kind always reports not computed until it has an arm here.
        return kind switch
        {
            ComputedKind.RaceUmaDerived => _computed.RaceUmaDerived.Any(date),
            ComputedKind.RaceUmaLap => _computed.RaceUmaLap.Any(date),
            ComputedKind.UmaRating => _computed.UmaRating.Any(date),
            ComputedKind.GraphPagerank => _computed.GraphPagerank.Any(date),
            ComputedKind.KishuAnalytics => _computed.KishuAnalytics.Any(date),
            ComputedKind.KishuKyakushitsuAnalytics => _computed.KishuKyakushitsuAnalytics.Any(date),
            ComputedKind.ChokyoshiAnalytics => _computed.ChokyoshiAnalytics.Any(date),
            ComputedKind.SireAnalytics => _computed.SireAnalytics.Any(date),
            ComputedKind.CourseAnalytics => _computed.CourseAnalytics.Any(date),
            ComputedKind.HanroDailyStats => _computed.HanroDailyStats.Any(date),
            ComputedKind.WoodDailyStats => _computed.WoodDailyStats.Any(date),
            ComputedKind.RaceUmaRi => _computed.RaceUmaRi.Any(date),
            ComputedKind.RaceUmaFi => _computed.RaceUmaFi.Any(date),
            ComputedKind.RaceUmaLi => _computed.RaceUmaLi.Any(date),
            ComputedKind.RaceLevel => _computed.RaceLevel.Any(date),
            _ => false
        };
    }

    /// <summary>
    /// 計算ステップごとの完了日時
    /// </summary>
    public DateTime? FindComputedAt(string step, string date)
    {
        // Step is a free string and must match the name passed to SaveComputed for the lookup to
        // find it.
        return _store.State.GetComputedAt(step, date);
    }

    /// <summary>
    /// 成績取り込みの完了日時
    /// </summary>
    public DateTime? FindResultsImportedAt(string date)
    {
        return _store.State.GetResultsImportedAt(date);
    }

    /// <summary>
    /// 調教取り込みの完了日時
    /// </summary>
    public DateTime? FindHanroImportedAt(string chokyoDate)
    {
        // Keyed by training date, not race date.
        return _store.State.GetHanroImportedAt(chokyoDate);
    }

    /// <summary>
    /// 出馬表取り込みの完了日時
    /// </summary>
    public DateTime? FindEntriesImportedAt(string date)
    {
        return _store.State.GetEntriesImportedAt(date);
    }

    /// <summary>
    /// 計算ステップの完了を日付ごとに記録する
    /// </summary>
    public void SaveComputed(string step, IEnumerable<string> dates)
    {
        // Records one step as done for every date in the sequence.
        _store.State.RecordComputed(step, dates);
    }
}
