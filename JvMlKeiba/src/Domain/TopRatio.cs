using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain;

/// <summary>
/// 上から何割（<see cref="Ratio"/>）を「トップ層」と呼ぶかの定義。
/// </summary>
public static class TopRatio
{
    /// <summary>「多い方から7割」。</summary>
    public const double Ratio = 0.7;

    /// <summary>
    /// 対象数から項目数を出す。端数は切り捨て、0 になるときは 1。
    /// </summary>
    public static int Count(int n) => (int)(n * Ratio) is var count and not 0 ? count : 1;

    /// <summary>
    /// 値を降順に並べ上から<see cref="Count"/>個の平均。
    /// 値が空なら null。
    /// </summary>
    public static double? Mean(IEnumerable<double> values)
    {
        // Five values give Count 3, since 3.5 truncates. One value gives 0, raised to 1, so the
        // mean is that value.
        var ranked = values.OrderByDescending(v => v).ToList();
        return ranked.Count is 0
            ? null
            : PyMath.Mean(ranked.Take(Count(ranked.Count)).ToList());
    }
}
