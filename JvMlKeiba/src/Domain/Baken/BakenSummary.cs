/*
 * Builds summary rows from per-race rows, split by day, month, racecourse, bet type or race
 * condition. BakenTotal.Of folds rows into one total and counts only settled races. Group
 * partitions the rows by the chosen key and calls Of once per group. It then drops groups with no
 * settled race and sorts the rest by their Order string.
 */
namespace JvMlKeiba.Domain.Baken;

using System.Globalization;
using JvMlKeiba.Domain.Entities;

/// <summary>買い目を集計した 1 行</summary>
public sealed class BakenTotal
{
    public string Label = "";
    /// <summary>
    /// Sort key compared ordinally. Group fills it with the date string, place code or a two-digit
    /// index so that string order matches the intended order.
    /// </summary>
    public string Order = "";
    public int Races;
    public int Hits;
    public int Points;
    public long Amount;
    public long Return;
    /// <summary>
    /// Largest single-race return among the counted rows, 0 when none.
    /// </summary>
    public long MaxReturn;

    /// <summary>収支</summary>
    public long Profit => Return - Amount;
    /// <summary>回収率</summary>
    public double? ReturnRatio => Amount > 0 ? (double)Return / Amount : null;
    /// <summary>的中率</summary>
    public double? HitRatio => Races > 0 ? (double)Hits / Races : null;

    /// <summary>
    /// Only the settled rows that were counted end up here.
    /// </summary>
    public List<BakenRaceRow> Rows = [];

    public static BakenTotal Of(IEnumerable<BakenRaceRow> rows, string label = "合計", string order = "")
    {
        var t = new BakenTotal { Label = label, Order = order };
        // Unsettled rows, including those with no bets, are skipped entirely, so HitRatio is hits
        // divided by settled races.
        foreach (var r in rows.Where(r => r.IsSettled))
        {
            t.Rows.Add(r);
            t.Races++;
            if (r.IsHit) t.Hits++;
            t.Points += r.Points;
            t.Amount += r.Amount;
            t.Return += r.Return;
            t.MaxReturn = Math.Max(t.MaxReturn, r.Return);
        }

        return t;
    }
}

/// <summary>買い目の集計の切り口</summary>
public static class BakenSummary
{
    /// <summary>集計の切り口の名前</summary>
    public static string KeyName(BakenSummaryKey key) => key switch
    {
        BakenSummaryKey.Day => "日別",
        BakenSummaryKey.Month => "月別",
        BakenSummaryKey.Type => "券種別",
        BakenSummaryKey.Place => "競馬場別",
        _ => "条件別",
    };

    /// <summary>一覧の先頭の列の見出し</summary>
    public static string HeaderName(BakenSummaryKey key) => key switch
    {
        BakenSummaryKey.Day => "日付",
        BakenSummaryKey.Month => "月",
        BakenSummaryKey.Type => "券種",
        BakenSummaryKey.Place => "競馬場",
        _ => "条件",
    };

    /// <summary>券種ごとの並び順（券種別の集計に使う）</summary>
    public static readonly string[] TypeOrder =
        ["単勝", "複勝", "枠連", "馬連", "ワイド", "馬単", "三連複", "三連単"];

    /// <summary>組番</summary>
    public static readonly IComparer<int[]> ComboComparer = Comparer<int[]>.Create(
        (a, b) =>
        {
            // Compares element by element, and on a shared prefix the shorter sorts first. For
            // example, [1,2] sorts before [1,2,3], and [1,3] sorts after [1,2,9].
            for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }

            return a.Length.CompareTo(b.Length);
        });

    /// <summary>指定された切り口で集計する</summary>
    public static List<BakenTotal> Group(IReadOnlyList<BakenRaceRow> rows, BakenSummaryKey key)
    {
        // The month key is the first six characters of RaceDate, so "202405" becomes the label
        // "2024/05". The Place label comes from the group's first row. Type walks TypeOrder and
        // gives orders "00" to "07". A race with bets of several types counts once in each type.
        IEnumerable<BakenTotal> totals = key switch
        {
            BakenSummaryKey.Day => rows.GroupBy(r => r.RaceCode.RaceDate).Select(g => BakenTotal.Of(g, DayLabel(g.Key), g.Key)),
            BakenSummaryKey.Month => rows.GroupBy(r => r.RaceCode.RaceDate[..6]).Select(g => BakenTotal.Of(g, g.Key[..4] + "/" + g.Key[4..], g.Key)),
            BakenSummaryKey.Place => rows.GroupBy(r => r.RaceCode.Place.Code).Select(g => BakenTotal.Of(g, g.First().RaceCode.Place.ToS(), g.Key)),
            BakenSummaryKey.Type =>
                from t in TypeOrder.Select(BetType.FromName)
                let it = rows.Select(r => r.OnlyType(t)).Where(r => r != null).Select(r => r!)
                select BakenTotal.Of(it, t.Name, Array.IndexOf(TypeOrder, t.Name).ToString("D2", CultureInfo.InvariantCulture)),
            _ => rows.GroupBy(r => r.ClassName).Select(g => BakenTotal.Of(g, ClassLabel(g.Key), ClassOrder(g.Key))),
        };
        // Drops groups without any settled race, such as a bet type never bought.
        var list = totals.Where(t => t.Races > 0);
        // The Day and Month keys are fixed-width digit strings, so descending ordinal order lists
        // the newest first.
        return (key is BakenSummaryKey.Day or BakenSummaryKey.Month
            ? list.OrderByDescending(t => t.Order, StringComparer.Ordinal)
            : list.OrderBy(t => t.Order, StringComparer.Ordinal)).ToList();

        static string DayLabel(string date8) => Youbi.WithDate(date8);
        // 条件別用に、条件のコードを日本語にする
        static string ClassLabel(string name) => name switch
        {
            "1勝" => "1勝クラス",
            "2勝" => "2勝クラス",
            "3勝" => "3勝クラス",
            "OP" => "オープン",
            _ => name,
        };
        // 条件別用に、条件のコードを並び順に変換する
        static string ClassOrder(string name)
        {
            // An unknown name such as "その他" gets 99 and sorts after every listed condition.
            var i = RaceUmaSearchCondition.JoukenGroups.Select(g => g.Item1).ToList().IndexOf(name);
            return (i < 0 ? 99 : i).ToString("D2", CultureInfo.InvariantCulture);
        }
    }
}
