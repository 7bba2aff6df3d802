/*
 * Collects per-runner results for races ranked by a numeric index and tabulates them by index rank
 * or by condition value. AddRace ranks each runner within its race, turns each of the six
 * condition labels into a per-condition integer id, and stores one run per runner; the query
 * methods then scan every stored run. _values and _index work as a pair: an id is a position in
 * _values, and _index maps a label to that id. Ids follow first-seen order, so queries sort labels
 * before showing them.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Analytics;

/// <summary>指標別順位成績の1出走分。</summary>
public readonly record struct IndexRankRun(int Rank, int Chakujun, long TanshoPay, long FukushoPay, int[] Conditions);

public sealed class IndexRankTable
{
    public static readonly IReadOnlyList<string> ConditionNames = ["条件", "トラック", "距離", "競馬場", "頭数", "人気"];
    private static readonly HashSet<string> ReversedConditions = ["条件"];

    /// <summary>
    /// Resolved once per name; Single throws during type initialization if a name matches no key or
    /// several, so ConditionNames and RaceUmaSummaryKey.All must stay in step.
    /// </summary>
    private static readonly RaceUmaSummaryKey[] ConditionKeys =
        ConditionNames.Select(n => RaceUmaSummaryKey.All.Single(k => k.Name == n)).ToArray();
    public const int MaxRank = 16;

    private readonly List<IndexRankRun> _runs = [];
    private readonly List<(string Label, IComparable Order)>[] _values = ConditionNames.Select(_ => new List<(string, IComparable)>()).ToArray();
    private readonly Dictionary<string, int>[] _index = ConditionNames.Select(_ => new Dictionary<string, int>(StringComparer.Ordinal)).ToArray();

    public int Count => _runs.Count;
    public int RaceCount { get; private set; }
    public bool IsEmpty => _runs.Count == 0;
    public void AddRace(IReadOnlyList<(RaceUma Row, double? Time)> rows, HaraimodoshiData? haraimodoshi)
    {
        // A race where no runner has a value is skipped and not counted in RaceCount.
        if (rows.All(r => r.Time == null)) return;
        RaceCount++;
        foreach (var (ru, value) in rows)
        {
            // Higher values rank better and ties share a rank: values 5, 3, 5 give ranks 1, 3, 1.
            // A runner with no value gets rank 0, and null values never count as greater.
            var rank = value is not { } v ? 0 : 1 + rows.Count(o => o.Time > v);
            var cond = new int[ConditionKeys.Length];
            for (var i = 0; i < ConditionKeys.Length; i++) cond[i] = IndexOf(i, ConditionKeys[i].Of(ru, null));
            _runs.Add(new IndexRankRun(rank, Math.Max(ru.Chakujun.ToI, 0), HaraimodoshiItem.PayOf(haraimodoshi?.Tansho, ru.Umaban.ToI), HaraimodoshiItem.PayOf(haraimodoshi?.Fukusho, ru.Umaban.ToI), cond));
        }
    }

    private int IndexOf(int condition, (string Label, IComparable Order)? value)
    {
        // A missing condition value is stored as -1, which both queries exclude.
        if (value is not var (label, order)) return -1;
        if (_index[condition].TryGetValue(label, out var idx)) return idx;
        _values[condition].Add((label, order));
        return _index[condition][label] = _values[condition].Count - 1;
    }

    public IReadOnlyList<string> ValuesOf(int condition)
    {
        var labels = _values[condition].OrderBy(v => v.Order).ThenBy(v => v.Label, StringComparer.Ordinal).Select(v => v.Label).ToList();
        if (ReversedConditions.Contains(ConditionNames[condition])) labels.Reverse();
        return labels;
    }

    /// <summary>指定順位範囲の出走を条件値ごとに集計する: (条件値別の行, 合計行)。</summary>
    public (List<IndexRankRow> Rows, IndexRankRow Total) RowsByCondition(int condition, int minRank, int maxRank)
    {
        var labels = ValuesOf(condition).ToList();
        var rows = labels.Select(l => new IndexRankRow { Label = l }).ToList();
        var lookup = new int[_values[condition].Count];
        // Maps each stored id to its row position in the sorted label list.
        for (var j = 0; j < lookup.Length; j++) lookup[j] = labels.IndexOf(_values[condition][j].Label);
        var total = new IndexRankRow { Label = "合計" };
        foreach (var r in _runs)
        {
            // Runs with rank 0 or no value for this condition count in neither the rows nor the
            // total.
            if (r.Rank >= minRank && r.Rank <= maxRank && r.Rank != 0 && r.Conditions[condition] >= 0)
            {
                rows[lookup[r.Conditions[condition]]].Add(r);
                total.Add(r);
            }
        }
        return (rows, total);
    }

    /// <summary>指標順位ごとに集計する。filterの要素がnullの条件は絞り込まない。filterがnullならfilterなし。</summary>
    public (List<IndexRankRow> Rows, IndexRankRow Total) Rows(IReadOnlyList<string?>? filter = null, string noValueLabel = "指標なし")
    {
        var f = new int[ConditionNames.Count];
        for (var i = 0; i < f.Length; i++)
            f[i] = filter?[i] is { } v ? (_index[i].TryGetValue(v, out var id) ? id : -2) : -1;
        // Indices 0 to 15 hold ranks 1 to 16, index 16 holds rank 17 and below, and the no-value
        // row follows at index 17.
        var rows = Enumerable.Range(1, MaxRank + 1).Select(r => new IndexRankRow { Label = r <= MaxRank ? $"{r}位" : $"{MaxRank + 1}位以下" }).ToList();
        rows.Add(new IndexRankRow { Label = noValueLabel });
        var total = new IndexRankRow { Label = "合計" };
        foreach (var r in _runs)
        {
            var pass = true;
            for (var j = 0; j < f.Length && pass; j++)
                if (f[j] != -1 && r.Conditions[j] != f[j]) pass = false;
            // Rank 0 goes to index 17 and rank 20 to index 16; unlike RowsByCondition, the total
            // here includes rank-0 runs.
            if (pass) { rows[r.Rank == 0 ? MaxRank + 1 : Math.Min(r.Rank, MaxRank + 1) - 1].Add(r); total.Add(r); }
        }
        return (rows, total);
    }
}
