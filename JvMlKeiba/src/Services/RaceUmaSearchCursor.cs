/*
 * Pages through the results of one search by keeping a single enumerator from the service alive
 * between calls, so each Next call resumes where the previous one stopped. Next collects non-null
 * rows until it has count of them and passes each row to a SearchRowsBuffer whose callback
 * attaches page details before invoking found. It also reports the date being scanned. HasMore
 * turns false only when the enumerator runs out.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Services;

/// <summary>
/// 出走馬検索のページング用カーソル。
/// 同じ反復子を使い続け、呼び出しごとに続きのページを返す。
/// </summary>
public sealed class RaceUmaSearchCursor
{
    /// <summary>既定のページサイズ（1ページの件数）。</summary>
    public const int PageSize = 100;

    /// <summary>遅延取得・重複除去を担当するサービス。</summary>
    private readonly RaceUmaSearchService _service;
    /// <summary>検索条件。</summary>
    private readonly RaceUmaSearchCondition _condition;
    /// <summary>検索結果の反復子（未開始なら null）。</summary>
    private IEnumerator<RaceUma?>? _rows;
    /// <summary>走査中の日付（進捗表示用）。</summary>
    private string _currentDate = "";

    /// <summary>
    /// まだ返していない結果があるなら true。
    /// 全件読んで読了になった時点で false にする。
    /// </summary>
    public bool HasMore { get; private set; } = true;

    /// <summary>
    /// カーソルを初期化する。
    /// </summary>
    /// <param name="service">検索サービス。</param>
    /// <param name="condition">検索条件。</param>
    internal RaceUmaSearchCursor(
        RaceUmaSearchService service, RaceUmaSearchCondition condition)
    {
        _service = service;
        _condition = condition;
    }

    /// <summary>
    /// 次のページを取得する。
    /// 取得した行はまとめて詳細を付けてから found へ渡す。
    /// 取得中のキャンセルでは、読み進めた分だけを返す。
    /// このとき HasMore は true のままにし、次の呼び出しで続きを返す。
    /// </summary>
    /// <param name="count">取得件数。</param>
    /// <param name="cancel">キャンセル確認コールバック。</param>
    /// <param name="progress">進捗表示コールバック。</param>
    /// <param name="found">新規取得行をまとめて渡すコールバック。</param>
    public List<RaceUma> Next(int count, Func<bool>? cancel = null, Action<string>? progress = null,
        Action<List<RaceUma>>? found = null)
    {
        List<RaceUma> results = new List<RaceUma>();
        // Once the enumerator has been exhausted and disposed, every later call returns an empty
        // list without touching it again.
        if (!HasMore)
        {
            return results;
        }
        SearchRowsBuffer<RaceUma> notify = new SearchRowsBuffer<RaceUma>(rows =>
        {
            _service.AttachPageDetails(rows);
            found?.Invoke(rows);
        }, 200);
        // The enumerator is created lazily on the first call and reused afterwards, and its date
        // callback keeps _currentDate in step with the scan for the progress report below.
        _rows ??= _service.Enumerate(_condition, d => _currentDate = d).GetEnumerator();
        using IDisposable reading = _service.KeepReading();
        string? shownDate = null;
        while (results.Count < count)
        {
            if (cancel != null && cancel())
            {
                break;
            }
            // Running out is the only place HasMore becomes false, and a cancel break leaves the
            // enumerator open so the next call continues from the same point.
            if (!_rows.MoveNext())
            {
                HasMore = false;
                _rows.Dispose();
                break;
            }
            // shownDate is local, so each call reports the date at its first row and after that
            // only when the date changes.
            if (_currentDate != shownDate && progress != null)
            {
                progress(shownDate = _currentDate);
            }
            RaceUma? raceUma = _rows.Current;
            // Null items from the enumerator are skipped and do not count toward count.
            if (raceUma != null)
            {
                results.Add(raceUma);
                notify.Add(raceUma);
            }
            if (found != null)
            {
                notify.Tick();
            }
        }
        // This runs on every exit from the loop, including cancellation and exhaustion, before
        // results are returned.
        notify.Flush();
        return results;
    }
}
