namespace JvMlKeiba.Training.Data;

/// <summary>表の行をレースごとに集める（レースコードの列から。行の並びは問わない）。</summary>
public sealed class RaceIndex
{
    /// <summary>レースごとの行番号（表に出てきた順）。</summary>
    public IReadOnlyList<int[]> Races { get; }

    public RaceIndex(double[] raceCodes)
    {
        var byCode = new Dictionary<double, List<int>>();
        var order = new List<List<int>>();
        for (var r = 0; r < raceCodes.Length; r++)
        {
            if (!byCode.TryGetValue(raceCodes[r], out var rows))
            {
                byCode[raceCodes[r]] = rows = [];
                order.Add(rows);
            }
            rows.Add(r);
        }
        Races = order.Select(rows => rows.ToArray()).ToList();
    }
}
