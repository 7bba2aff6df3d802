/*
 * Picks a meeting day's main race by running the day's races through a chain of filters and
 * orderings; an empty list yields null.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

public static class MainRaceRule
{
    /// <summary>
    /// 開催日のメインレースを決める規約。
    /// 芝・ダートのレースに絞り（無ければ全レース）、重賞・リステッドがあればグレードの高い順、レース番号の大きい順で選ぶ。
    /// 無ければ種別コード 13・14・18・19 のレース（無ければ全体）から、クラスの高い順、11R を優先、レース番号の大きい順で選ぶ。
    /// </summary>
    public static Race? Pick(IReadOnlyList<Race> races)
    {
        // 芝・ダートのレースだけ
        var paddock = races.Where(r => r.Track.IsShiba || r.Track.IsDirt).ToList();
        var pool = paddock.Count > 0 ? paddock : races.ToList();

        // 重賞がその日にあれば、重賞から選ぶ（クラスより重賞が優先）
        var jusho = pool.Where(r => r.Joken.IsJushoOrListed).OrderByDescending(r => r.Joken.GradeRank).ThenByDescending(r => r.RaceCode.RaceNumber).FirstOrDefault();
        if (jusho != null) return jusho;

        var body = pool.Where(r => r.Shubetsu.Code is "13" or "14" or "18" or "19").ToList();
        // The RaceNumber == 11 key puts 11R ahead of 12R when class ranks tie, so 10R, 11R and 12R
        // of equal class yield 11R, while two races of other numbers fall back to the larger
        // number.
        return (body.Count > 0 ? body : pool).OrderByDescending(r => r.Joken.ClassRank).ThenByDescending(r => r.RaceCode.RaceNumber == 11).ThenByDescending(r => r.RaceCode.RaceNumber).FirstOrDefault();
    }
}
