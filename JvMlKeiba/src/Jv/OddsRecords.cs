/*
 * Value types for parsed odds rows. Place entries carry a low and high odds pair and format it for
 * display. Combination entries pair a Kumi with its odds and Ninki.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.Jv;

/// <summary>複勝エントリ。Umaban と下限オッズ・上限オッズ・人気。</summary>
public struct FukushoEntry
{
    public Umaban Umaban { get; set; }
    public Odds OddsLow { get; set; }
    public Odds OddsHigh { get; set; }
    public Ninki Ninki { get; set; }

    /// <summary>オッズ表示文字列を作る: "下限-上限" またはレンジなしは下限のみ</summary>
    public string ToS()
    {
        if (!OddsLow.HasValue) return "";
        // Only a real range prints as "low-high"; if OddsHigh is missing or has the same Code as
        // OddsLow, only the low value is printed.
        if (OddsHigh.HasValue && OddsHigh.Code != OddsLow.Code) return $"{OddsLow.ToS()}-{OddsHigh.ToS()}";
        return OddsLow.ToS();
    }
}

/// <summary>組み合わせ+オッズのエントリ (枠連/馬連/馬単/三連複/三連単)。</summary>
public struct KumiEntry
{
    public Kumi Kumi { get; set; }
    public Odds Odds { get; set; }
    public Ninki Ninki { get; set; }
}
