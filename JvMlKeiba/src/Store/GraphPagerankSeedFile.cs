using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Store;

/// <summary>
/// PageRank の種ファイル（graph_pagerank_seed.bin, JVGS v1）の読み書き。
/// 最初のデータ日に近く、730 日の期間を取れない日の PageRank を日ごとに持つ。
/// 形式: "JVGS", 版, 取得日数, 日数, 目次（日付, 位置）, 日ごとの（レースコード, 馬コード, 値）の山。
/// </summary>
public sealed class GraphPagerankSeedFile
{
    private const string Magic = "JVGS";
    private const int Version = 1;

    private readonly string _path;
    private readonly Dictionary<string, long> _offsets = new(StringComparer.Ordinal);

    private GraphPagerankSeedFile(string path) { _path = path; }

    /// <summary>計算に使った遡りの日数。</summary>
    public int LookbackDays { get; private set; }

    public int DayCount => _offsets.Count;

    /// <summary>ファイルを開く。無い・形式が違うなら null。</summary>
    public static GraphPagerankSeedFile? Open(string path)
    {
        if (!File.Exists(path)) return null;
        var f = new GraphPagerankSeedFile(path);
        using var r = new BinaryReader(File.OpenRead(path));
        if (r.BaseStream.Length < 8 || System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic || r.ReadInt32() != Version) return null;
        f.LookbackDays = r.ReadInt32();
        var days = r.ReadInt32();
        for (var i = 0; i < days; i++)
            f._offsets[r.ReadInt32().ToString("00000000", CultureInfo.InvariantCulture)] = r.ReadInt64();
        return f;
    }

    /// <summary>その日（YYYYMMDD）を持つか。</summary>
    public bool Has(string date) => _offsets.ContainsKey(date);

    /// <summary>その日の全馬の PageRank。持たない日は空。</summary>
    public List<GraphPagerank> ReadDay(string date)
    {
        var list = new List<GraphPagerank>();
        if (!_offsets.TryGetValue(date, out var at)) return list;
        using var r = new BinaryReader(File.OpenRead(_path));
        r.BaseStream.Position = at;
        var n = r.ReadInt32();
        for (var i = 0; i < n; i++)
        {
            list.Add(new GraphPagerank
            {
                RaceCode = new RaceCode(r.ReadInt64().ToString("0000000000000000", CultureInfo.InvariantCulture)),
                UmaCode = r.ReadInt64().ToString("0000000000", CultureInfo.InvariantCulture),
                Score = r.ReadDouble(),
            });
        }
        return list;
    }

    /// <summary>PageRank を日ごとにまとめて書く。書いた件数を返す。</summary>
    public static int Write(string path, int lookbackDays, IEnumerable<GraphPagerank> rows)
    {
        var days = rows.GroupBy(e => e.RaceCode.RaceDate).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var count = 0;
        using var w = new BinaryWriter(File.Create(path));
        w.Write(System.Text.Encoding.ASCII.GetBytes(Magic));
        w.Write(Version);
        w.Write(lookbackDays);
        w.Write(days.Count);
        var dirPos = w.BaseStream.Position;
        foreach (var _ in days) { w.Write(0); w.Write(0L); }
        var offsets = new List<long>();
        foreach (var d in days)
        {
            offsets.Add(w.BaseStream.Position);
            var list = d.OrderBy(e => e.RaceCode.Value, StringComparer.Ordinal).ThenBy(e => e.UmaCode, StringComparer.Ordinal).ToList();
            w.Write(list.Count);
            foreach (var e in list)
            {
                w.Write(long.Parse(e.RaceCode.Value, CultureInfo.InvariantCulture));
                w.Write(long.Parse(e.UmaCode, CultureInfo.InvariantCulture));
                w.Write(e.Score);
                count++;
            }
        }
        w.BaseStream.Position = dirPos;
        for (var i = 0; i < days.Count; i++)
        {
            w.Write(int.Parse(days[i].Key, CultureInfo.InvariantCulture));
            w.Write(offsets[i]);
        }
        return count;
    }
}
