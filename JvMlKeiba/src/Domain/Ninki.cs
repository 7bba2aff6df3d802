using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace JvMlKeiba.Domain;

/// <summary>
/// JV-Data の人気順 (「○番人気」) コード値オブジェクト。
/// <c>1</c> が最も人気のある馬。
/// </summary>
public readonly struct Ninki
{
    private readonly string _code;

    public Ninki(string code) => _code = code;

    // 人気馬とみなす人気順のしきい値。
    public const int PopularMax = 3;

    /// <summary>生の JV-Data 値。null を "" に正規化する。</summary>
    public string Code => _code ?? "";

    /// <summary>
    /// 1〜<see cref="PopularMax"/> 番人気かどうかを判定する。null は false。
    /// </summary>
    public static bool IsPopular(int? ninki) => ninki is >= 1 and <= PopularMax;

    /// <summary>
    /// 単勝オッズからレース内の人気順を算出する。
    /// オッズの低い順に並べ、同オッズは馬番順に 1,2,… と連番化する。
    /// </summary>
    /// <param name="entries">出走馬ごとの (馬番, 単勝オッズ)。</param>
    /// <returns>馬番ごとの人気順 (1 始まり)。</returns>
    public static Dictionary<int, int> RankByOdds(IEnumerable<(int Key, double Odds)> entries)
    {
        // Each horse number maps to one rank. A repeated number overwrites its earlier rank, so
        // that rank value goes unused.
        var ranks = new Dictionary<int, int>();
        int nextRank = 0;
        // Ties are broken by horse number, so ranks are always consecutive. For example (3, 2.5),
        // (1, 2.5), (7, 1.8) give 7→1, 1→2, 3→3. A 0 odds value sorts ahead of all others.
        foreach (var (key, odds) in entries.OrderBy(e => e.Odds).ThenBy(e => e.Key))
        {
            ranks[key] = ++nextRank;
        }
        return ranks;
    }

    /// <summary>数値として読めて 1 以上の場合のみ true。</summary>
    public bool HasValue => VoUtil.IsAllDigits(Code) && VoUtil.ToInt(Code) > 0;

    /// <summary>
    /// int 値扱いで欲しい経路向けの派生プロパティ。<see cref="HasValue"/> が false の場合は 0。
    /// </summary>
    public int ToI => HasValue ? VoUtil.ToInt(Code) : 0;

    /// <summary>
    /// 表示用文字列。値が無い場合は空文字 (呼び出し側は空で扱うのが慣習)。
    /// </summary>
    public string ToS() => HasValue ? ToI.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// 3 番人気以内かどうか。
    /// </summary>
    public bool IsTop3 => HasValue && ToI <= 3;

    /// <summary>人気順に <see cref="Rank"/> の色が付くかどうか。</summary>
    public bool HasRankColor => Rank.HasColor(ToI);

    /// <summary>
    /// There is no HasValue guard here. ToI is 0 when there is no value, and that 0 is passed to
    /// Rank as is.
    /// </summary>
    public Color BackColor => Rank.BackColor(ToI);

    public Color TextColor => Rank.TextColor(ToI);
}
