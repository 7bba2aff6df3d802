/*
 * Searches horse records by condition and hands the results out a page at a time. Enumerate takes
 * one of three paths: a single lookup by horse code, one index lookup on the first filled code
 * field, or a scan of horse codes year by year from the newest year down. UmaSearchCursor keeps
 * one lazily created enumerator across Next calls, so each call resumes where the previous one
 * stopped. The year scan reports the year it is on through a callback, which the cursor turns into
 * progress events, and it yields null between years as a break point.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>馬（UM）の条件検索。結果は <see cref="UmaSearchCursor"/> で少しずつ取り出し、
/// 途中でやめても続きから再開できる。</summary>
public sealed class UmaSearchService
{
    private readonly UmaRepository _umaRepository;

    public UmaSearchService(UmaRepository umaRepository)
    {
        _umaRepository = umaRepository;
    }

    /// <summary>条件に合う馬を新しい順に走査するカーソルを返す。</summary>
    public UmaSearchCursor Search(UmaSearchCondition condition)
        => new(this, condition);

    /// <summary>条件に合う馬を列挙する。年ごとの走査では進捗欄に出す年を <paramref name="progress"/> に渡す。
    /// 馬コードやコード欄が入っていれば索引を引き、なければ年ごとに総当たりする。</summary>
    internal IEnumerable<Uma?> Enumerate(UmaSearchCondition c, Action<string?> progress)
    {
        // A direct horse-code lookup gives at most one row, and that row must still pass Matches;
        // a horse that is not found gives an empty sequence.
        if (c.UmaCode != "")
            return new[] { _umaRepository.FindByUmaCode(c.UmaCode) }.Where(u => u is not null && c.Matches(u!));
        var indexed = FindByIndexedCode(c);
        if (indexed is not null)
            return Newest(indexed.Where(c.Matches)).Cast<Uma?>();
        return ByYear(c, progress);
    }

    /// <summary>コード欄で索引を引く。どれも空なら null。</summary>
    private List<Uma>? FindByIndexedCode(UmaSearchCondition c)
    {
        // Only the first filled field in this order picks the index, so a later filled field never
        // changes which index is read.
        if (c.MCode != "") return _umaRepository.FindByMCode(c.MCode);
        if (c.MmCode != "") return _umaRepository.FindByMmCode(c.MmCode);
        if (c.BanushiCode != "") return _umaRepository.FindByBanushiCode(c.BanushiCode);
        if (c.BreederCode != "") return _umaRepository.FindByBreederCode(c.BreederCode);
        if (c.FCode != "") return _umaRepository.FindByFCode(c.FCode);
        if (c.MfCode != "") return _umaRepository.FindByMfCode(c.MfCode);
        return null;
    }

    /// <summary>馬コードの先頭 4 桁の年ごとに、新しい年から走査する。</summary>
    private IEnumerable<Uma?> ByYear(UmaSearchCondition c, Action<string?> progress)
    {
        // The year range comes from the smallest and largest stored horse codes. For example,
        // codes starting "2001" and "2023" scan 2023 down to 2001, including years with no rows.
        var (minKey, maxKey) = _umaRepository.FindUmaCodeRange();
        if (minKey is null || maxKey is null) yield break;
        // If either end has no four-digit year prefix, the whole scan yields nothing.
        if (!TryYear(minKey, out int from)) yield break;
        if (!TryYear(maxKey, out int to)) yield break;
        for (int year = to; year >= from; year--)
        {
            string y = year.ToString("D4", CultureInfo.InvariantCulture);
            // The cursor's current year is set before any row of that year is yielded.
            progress?.Invoke(y);
            foreach (var u in Newest(_umaRepository.FindByUmaCodePrefix(y).Where(c.Matches)))
                yield return u;
            // 年の区切りで一度戻り、途中で中断できるようにする
            yield return null;
        }
    }

    private static bool TryYear(string umaCode, out int year)
        => int.TryParse(umaCode.Length >= 4 ? umaCode[..4] : "", NumberStyles.None,
            CultureInfo.InvariantCulture, out year);

    private static IEnumerable<Uma> Newest(IEnumerable<Uma> list)
        => list.OrderByDescending(u => u.BirthDate, StringComparer.Ordinal)
            .ThenBy(u => u.UmaCode, StringComparer.Ordinal);
}

/// <summary>馬の条件検索の走査。Next(count, cancel, progress, found) で少しずつ取り出し、
/// 前回の続きから再開できる。</summary>
public sealed class UmaSearchCursor
{
    public const int PageSize = 100;

    private readonly UmaSearchService _service;
    private readonly UmaSearchCondition _condition;
    /// <summary>
    /// Created on the first Next and then kept, so later calls continue from the same position.
    /// </summary>
    private System.Collections.Generic.IEnumerator<Uma?>? _rows;
    /// <summary>
    /// Written only by the enumeration's year callback, so it stays "" on the single-code and index
    /// paths.
    /// </summary>
    private string? _current = "";

    public bool HasMore { get; private set; } = true;

    internal UmaSearchCursor(UmaSearchService service, UmaSearchCondition condition)
    {
        _service = service;
        _condition = condition;
    }

    /// <summary>最大 <paramref name="count"/> 件を返す。見つけた馬は <paramref name="found"/> にも順次渡す。</summary>
    public List<Uma> Next(int count, Func<bool>? cancel = null, Action<string?>? progress = null,
        Action<List<Uma>>? found = null)
    {
        var page = new List<Uma>();
        if (!HasMore) return page;

        var buffer = new SearchRowsBuffer<Uma>(rows => found?.Invoke(rows), 200);

        // The lambda passed here updates this cursor's field rather than calling the caller's
        // progress, which is raised below when the year changes.
        _rows ??= _service.Enumerate(_condition, y => _current = y).GetEnumerator();
        string? lastYear = null;
        while (page.Count < count)
        {
            // Cancel is checked before each step, so rows already taken stay in the page and the
            // enumerator keeps its place for the next call.
            if (cancel is not null && cancel()) break;
            // Once rows run out, HasMore turns false and every later call returns an empty page.
            if (!_rows.MoveNext()) { HasMore = false; _rows.Dispose(); break; }
            // lastYear is local, so each call reports the current year at its first step and again
            // at each change; on non-year paths it reports "" once.
            if (_current != lastYear) progress?.Invoke(lastYear = _current);
            // Null year separators are stepped over without adding to the page, so they do not
            // count toward count.
            if (_rows.Current is { } u)
            {
                page.Add(u);
                buffer.Add(u);
            }
            if (found is not null) buffer.Tick();
        }
        // Any rows still held in the buffer reach found before the page is returned.
        buffer.Flush();
        return page;
    }
}
