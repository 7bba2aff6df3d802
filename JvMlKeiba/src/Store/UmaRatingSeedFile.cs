/*
 * Stores per-horse rating histories in one binary file that can be searched without loading all of
 * it. Write groups the ratings by horse and writes each horse's records sorted by race code. It
 * then writes an index of horse code and block offset, and finally patches the index position into
 * the header. Open reads the header and loads only that index into _offsets; each FindBefore call
 * then reopens the file, seeks to one horse's block and scans it. Horse and race codes are stored
 * as 64-bit integers and padded back to 10 and 16 digits on read.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Store;

/// <summary>
/// 馬基礎能力の種ファイル（uma_rating_seed.bin, JVUS v1）の読み書き。
/// 馬ごとに、基礎期開始（StartDate）からのレーティング履歴をレースの順に持つ。
/// 形式: "JVUS", 版, StartDate, 索引の位置, 馬ごとの履歴の山, 索引（馬コード, 位置）。
/// </summary>
public sealed class UmaRatingSeedFile
{
    private const string Magic = "JVUS";
    private const int Version = 1;

    private readonly string _path;
    /// <summary>
    /// Maps a horse code, padded to 10 digits, to the file position of that horse's record count;
    /// only Open fills it.
    /// </summary>
    private readonly Dictionary<string, long> _offsets = new(StringComparer.Ordinal);

    private UmaRatingSeedFile(string path) { _path = path; }

    /// <summary>基礎期開始（YYYYMMDD）。</summary>
    public string StartDate { get; private set; } = "";

    public int UmaCount => _offsets.Count;

    /// <summary>ファイルを開く。無い・形式が違うなら null。</summary>
    public static UmaRatingSeedFile? Open(string path)
    {
        if (!File.Exists(path)) return null;
        var f = new UmaRatingSeedFile(path);
        using var r = new BinaryReader(File.OpenRead(path), System.Text.Encoding.UTF8);
        if (r.BaseStream.Length < 8 || System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic || r.ReadInt32() != Version) return null;
        f.StartDate = r.ReadString();
        // The Int64 after StartDate is the index position that Write patched in last, so seeking
        // there skips every record block.
        r.BaseStream.Position = r.ReadInt64();
        var n = r.ReadInt32();
        for (var i = 0; i < n; i++)
            f._offsets[r.ReadInt64().ToString("0000000000", CultureInfo.InvariantCulture)] = r.ReadInt64();
        return f;
    }

    /// <summary>馬の <paramref name="raceCode"/> より前の最後のレーティング。無ければ null。</summary>
    public UmaRating? FindBefore(string umaCode, RaceCode raceCode)
    {
        if (!_offsets.TryGetValue(umaCode, out var at)) return null;
        using var r = new BinaryReader(File.OpenRead(_path), System.Text.Encoding.UTF8);
        r.BaseStream.Position = at;
        var n = r.ReadInt32();
        UmaRating? last = null;
        for (var i = 0; i < n; i++)
        {
            var code = r.ReadInt64().ToString("0000000000000000", CultureInfo.InvariantCulture);
            var e = new UmaRating
            {
                RaceCode = new RaceCode(code), UmaCode = umaCode,
                UmaRateBefore = r.ReadDouble(), RaceUmaRate = r.ReadDouble(), UmaRateAfter = r.ReadDouble(),
                CurrentMu = r.ReadDouble(), CurrentSigma = r.ReadDouble(), MaxMu = r.ReadDouble(), MaxSigma = r.ReadDouble(),
                TotalRaces = r.ReadInt32(),
            };
            // Each 68-byte record is read in full before this test, so the stream stays aligned.
            // Write sorted the block by race code, and the codes are fixed-width digits, so the
            // first code at or after raceCode ends the scan and last holds the latest earlier
            // record. If the first record already qualifies, null is returned.
            if (string.CompareOrdinal(code, raceCode.Value) >= 0) break;
            last = e;
        }
        return last;
    }

    /// <summary>レーティングの履歴を種ファイルに書く。書いた件数を返す。</summary>
    public static int Write(string path, string startDate, IEnumerable<UmaRating> ratings)
    {
        var byUma = ratings.GroupBy(e => e.UmaCode).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var count = 0;
        using (var w = new BinaryWriter(File.Create(path), System.Text.Encoding.UTF8))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes(Magic));
            w.Write(Version);
            w.Write(startDate ?? "");
            var indexAtPos = w.BaseStream.Position;
            // Placeholder for the index position; it is overwritten once the index has been
            // written.
            w.Write(0L);
            var offsets = new List<(long Uma, long At)>();
            foreach (var g in byUma)
            {
                // The offset is taken before the record count, which is where FindBefore seeks.
                offsets.Add((long.Parse(g.Key, CultureInfo.InvariantCulture), w.BaseStream.Position));
                var list = g.OrderBy(e => e.RaceCode.Value, StringComparer.Ordinal).ToList();
                w.Write(list.Count);
                foreach (var e in list)
                {
                    w.Write(long.Parse(e.RaceCode.Value, CultureInfo.InvariantCulture));
                    w.Write(e.UmaRateBefore); w.Write(e.RaceUmaRate); w.Write(e.UmaRateAfter);
                    w.Write(e.CurrentMu); w.Write(e.CurrentSigma); w.Write(e.MaxMu); w.Write(e.MaxSigma);
                    w.Write(e.TotalRaces);
                    count++;
                }
            }
            var indexAt = w.BaseStream.Position;
            w.Write(offsets.Count);
            foreach (var (uma, at) in offsets) { w.Write(uma); w.Write(at); }
            w.BaseStream.Position = indexAtPos;
            w.Write(indexAt);
        }
        return count;
    }
}
