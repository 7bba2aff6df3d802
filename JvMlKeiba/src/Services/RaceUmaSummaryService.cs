/*
 * Runs one search through the service's enumeration and feeds each horse into a new summary,
 * together with its pedigree record and previous run. A fresh pedigree source is taken from the
 * factory for every Build, so its caches cover one aggregation only.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 検索した出走馬データを集計する。
/// 取得は RaceUmaSearchService を流用する。
/// </summary>
public sealed class RaceUmaSummaryService
{
    /// <summary>出走馬検索サービス。</summary>
    private readonly RaceUmaSearchService _search;
    /// <summary>血統情報源を生成する関数。</summary>
    private readonly Func<RaceUmaSummaryKettoSource> _kettoSource;

    /// <summary>
    /// サービスを初期化する。情報源は集計のたびに生成する。
    /// </summary>
    /// <param name="search">出走馬検索サービス。</param>
    /// <param name="kettoSource">血統情報源を生成する関数。</param>
    public RaceUmaSummaryService(RaceUmaSearchService search, Func<RaceUmaSummaryKettoSource> kettoSource)
    {
        _search = search;
        _kettoSource = kettoSource;
    }

    /// <summary>
    /// 検索して成績集計する。血統情報は馬ごとに引いてキャッシュする。
    /// 前走は FindPrev で都度引く。
    /// </summary>
    /// <param name="condition">検索条件。</param>
    /// <param name="cancel">キャンセル確認コールバック。</param>
    /// <param name="progress">レース処理ごとに呼ばれる表示用の関数。</param>
    public (RaceUmaSummary Summary, bool Cancelled) Build(RaceUmaSearchCondition condition,
        Func<bool>? cancel = null, Action<string, int>? progress = null)
    {
        RaceUmaSummary summary = new RaceUmaSummary();
        RaceUmaSummaryKettoSource ketto = _kettoSource();
        string date = "";
        using IDisposable reading = _search.KeepReading();
        foreach (RaceUma? h in _search.Enumerate(condition, d => date = d))
        {
            // Null items are the points where progress is reported with the current date and row
            // count and where cancellation is checked. Cancelling returns the partial summary with
            // true.
            if (h == null)
            {
                progress?.Invoke(date, summary.Count);
                if (cancel != null && cancel())
                {
                    return (summary, true);
                }
                continue;
            }
            summary.Add(h, ketto.Find(h.UmaCode), ketto.FindPrev(h));
        }
        return (summary, false);
    }
}
