/*
 * Builds IPAT CSV purchase lines from bets and decides whether a race's bets can be bought now.
 * PlaceCode, TypeCode and Kumiban translate domain values into IPAT strings, and Line joins them.
 * DeadlineReason and BlockReason return null when buying is allowed, or else a message.
 */
namespace JvMlKeiba.Domain.Baken;

using System.Globalization;
using JvMlKeiba.Domain.Entities;

/// <summary>IPAT に送る形</summary>
public static class IpatVote
{
    /// <summary>発走より前に購入できる時間</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromMinutes(1);

    /// <summary>競馬場 2 桁 → IPAT の競馬場名</summary>
    public static string? PlaceCode(Place place) => place.Code switch
    {
        "01" => "SAPPORO",
        "02" => "HAKODATE",
        "03" => "FUKUSHIMA",
        "04" => "NIIGATA",
        "05" => "TOKYO",
        "06" => "NAKAYAMA",
        "07" => "CHUKYO",
        "08" => "KYOTO",
        "09" => "HANSHIN",
        "10" => "KOKURA",
        _ => null,
    };

    /// <summary>券種 → IPAT の券種名</summary>
    public static string TypeCode(BetType type) => type.Name switch
    {
        "単勝" => "TANSYO",
        "複勝" => "FUKUSYO",
        "枠連" => "WAKUREN",
        "馬連" => "UMAREN",
        "ワイド" => "WIDE",
        "馬単" => "UMATAN",
        "三連複" => "SANRENPUKU",
        "三連単" => "SANRENTAN",
        _ => throw new ArgumentException("IPAT で扱えない券種です: " + type.Name),
    };

    /// <summary>券種と組番 → CSV の組番</summary>
    public static string Kumiban(BetType type, int[] combo) =>
        string.Join("-", (type.Ordered ? combo : combo.OrderBy(n => n).ToArray())
            .Select(n => n.ToString("D2", CultureInfo.InvariantCulture)));

    /// <summary>1 行ぶんのデータ</summary>
    public static string Line(Baken baken, int amount)
    {
        var rc = baken.RaceCode;
        // Only place codes "01" to "10" map to an IPAT name; any other place throws.
        var place = PlaceCode(rc.Place) ?? throw new ArgumentException("中央のレースではありません: " + rc.Value);
        // The race number is not padded. Kumiban sorts unordered types ascending, so [5,2] for 馬連
        // gives "02-05", while 馬単 keeps "05-02".
        string[] fields =
        [
            rc.RaceDate,
            place,
            rc.RaceNumber.ToString(CultureInfo.InvariantCulture),
            TypeCode(baken.Type),
            "NORMAL",
            "",
            Kumiban(baken.Type, baken.Combo),
            amount.ToString(CultureInfo.InvariantCulture),
        ];
        return string.Join(",", fields);
    }

    /// <summary>購入できない理由</summary>
    public static string? DeadlineReason(Race? race, DateTime now)
    {
        // An unknown start time gives no deadline reason here; BlockReason rejects that case
        // separately.
        if (race is not { HassoTime.HasValue: true })
        {
            return null;
        }

        // Buying is allowed up to exactly one minute before the start. With a 15:40 start it is
        // allowed at 15:39:00 and blocked at 15:39:01.
        return now <= race.HassoAsDateTime - Deadline
            ? null
            : $"発走（{race.HassoTime.ToS()}）の{Deadline.TotalMinutes:0}分前を過ぎました";
    }

    /// <summary>購入できない理由</summary>
    public static string? BlockReason(Race? race, RaceCode raceCode, IReadOnlyList<Baken> bakens, DateTime now, int limit, bool busy)
    {
        // Checks run in order and the first failure is returned, so a busy state hides every other
        // reason.
        if (busy)
        {
            return "購入の最中です";
        }

        if (PlaceCode(raceCode.Place) == null)
        {
            return "中央のレースのみ購入できます";
        }

        if (race is not { HassoTime.HasValue: true })
        {
            return "発走時刻が不明です";
        }

        if (race.DataKubun.IsCancelled)
        {
            return "中止のレースです";
        }

        var deadlineReason = DeadlineReason(race, now);
        if (deadlineReason != null)
        {
            return deadlineReason;
        }

        // Sums each bet's Unpurchased, so amounts already bought count toward neither the empty
        // check nor the limit.
        var amount = bakens.Sum(b => b.Unpurchased);
        if (amount <= 0)
        {
            return "購入していない買い目がありません";
        }

        // An amount exactly equal to the limit is allowed.
        if (amount > limit)
        {
            return $"購入する金額（{amount:#,0}円）が1回の購入の上限（{limit:#,0}円）を超えています";
        }

        return null;
    }
}
