/*
 * Turns per-horse win, top-two and top-three rates into probabilities for each bet type's
 * combination. Input order becomes the KumiProbability model's index, so Probability converts
 * horse numbers to positions before querying it, and ExpectedValue scales that probability by the
 * odds.
 */
using JvMlKeiba.Domain.Ml;

namespace JvMlKeiba.Domain.Baken;

/// <summary>指定馬の組み合わせに対する確率型別の確率。</summary>
public sealed class KumiExpectation
{
    readonly KumiProbability _model;
    /// <summary>
    /// Maps a horse number to its position in the constructor's list; a duplicate horse number
    /// makes ToDictionary throw.
    /// </summary>
    readonly Dictionary<int, int> _index;
    readonly int[] _wakuban;

    /// <summary>各要素はその馬の、馬番・枠番・勝率・連対率・3着内率。</summary>
    public KumiExpectation(IReadOnlyList<(int Umaban, int Wakuban, double Win, double Top2, double Top3)> umas)
    {
        _index = umas.Select((u, i) => (u.Umaban, i)).ToDictionary(x => x.Umaban, x => x.i);
        _wakuban = umas.Select(u => u.Wakuban).ToArray();
        _model = KumiProbability.ForRace(umas.Select(u => u.Win).ToArray(),
            umas.Select(u => u.Top2).ToArray(), umas.Select(u => u.Top3).ToArray());
    }

    /// <summary>買い目の名称に対応する確率。対象外の型や不明な馬番は 0。</summary>
    public double Probability(BetType type, IReadOnlyList<int> combo)
    {
        // Frame bets carry frame numbers rather than horse numbers, so they bypass the index
        // lookup.
        if (type.Name == BetType.Wakuren.Name)
            return Wakuren(combo[0], combo[1]);

        var idx = new int[combo.Count];
        // Any horse number not in the race makes the whole combination 0.
        for (var i = 0; i < combo.Count; i++)
            if (!_index.TryGetValue(combo[i], out idx[i])) return 0;
        return type.Name switch
        {
            "単勝" => _model.Win(idx[0]),
            "複勝" => _model.Top3[idx[0]],
            "馬連" => _model.Umaren(idx[0], idx[1]),
            "ワイド" => _model.Wide(idx[0], idx[1]),
            "馬単" => _model.Umatan(idx[0], idx[1]),
            "三連複" => _model.Sanrenpuku(idx[0], idx[1], idx[2]),
            "三連単" => _model.Sanrentan(idx[0], idx[1], idx[2]),
            _ => 0,
        };
    }

    /// <summary>オッズがない組み合わせは null（表示した期待値と同じ規則）。</summary>
    public double? ExpectedValue(BetType type, IReadOnlyList<int> combo, double odds)
        => odds <= 0 ? null : Probability(type, combo) * odds;

    /// <summary>枠が作る2頭のすべての馬の組の確率の合計。</summary>
    double Wakuren(int a, int b)
    {
        var total = 0.0;
        // Counts every horse pair whose frames are a and b in either order; when a equals b, only
        // two horses sharing that frame count, so a single-horse frame gives 0.
        for (var i = 0; i < _wakuban.Length; i++)
            for (var j = i + 1; j < _wakuban.Length; j++)
                if (_wakuban[i] == a && _wakuban[j] == b || _wakuban[i] == b && _wakuban[j] == a)
                    total += _model.Umaren(i, j);
        return total;
    }
}
