/*
 * Stores race comments in the computed store as a fixed record per race code plus a
 * variable-length body in a separate text file. Save encodes each comment's Mark and Comment as
 * two length-prefixed UTF-8 strings, appends only the non-empty bodies, and writes records holding
 * each body's offset and length. Reads go the other way: records are found by exact code or prefix
 * scan, bodies are fetched by those offsets, and only records with a non-zero length become
 * entities.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>SE_RACE_INFO のリポジトリ。</summary>
public sealed class RaceCommentRepository
{
    private readonly ComputedStore _computed;

    public RaceCommentRepository(ComputedStore computed) => _computed = computed;

    public RaceComment? FindByRaceCode(RaceCode raceCode)
    {
        var record = _computed.RaceComment.Find(raceCode.Value);
        // An existing record whose body length is 0 is dropped by ToEntities, so a race saved with
        // an empty comment also yields null.
        return record is { } r ? ToEntities([r]).FirstOrDefault() : null;
    }

    public List<RaceComment> FindByRaceCodePrefix(string prefix) => ToEntities(_computed.RaceComment.Scan(prefix));

    public int Save(IReadOnlyList<RaceComment> list)
    {
        if (list.Count == 0) { return 0; }
        var encoded = list.Select(Encode).ToList();
        // 大半が空の内容を含むので、空のものは計算 DB の本文ファイルに書かない(空は長さ 0、
        // 読みでは空文字列)。長さ 0 の本文は O_DIRECT 込みで丸々の I/O 無駄になる。
        long[] offsets = _computed.RaceCommentText.AppendAll(encoded.Where(b => b.Length != 0).ToList());
        var records = new List<RaceCommentRecord>(list.Count);
        // o indexes offsets, which has entries only for the non-empty bodies; e.g. lengths [40, 0,
        // 25] give offsets [x, y], and the records get x, 0 and y, so AppendAll's result must
        // follow the order of the filtered list.
        var o = 0;
        for (var i = 0; i < list.Count; i++)
        {
            var r = new RaceCommentRecord
            {
                Length = encoded[i].Length,
                Offset = encoded[i].Length != 0 ? offsets[o++] : 0,
            };
            FixedAscii.Write(r.RaceCode.AsSpan(), list[i].RaceCode.Value);
            records.Add(r);
        }
        return _computed.RaceComment.Put(records);
    }

    public long Count() => _computed.RaceComment.Count();

    private List<RaceComment> ToEntities(IReadOnlyList<RaceCommentRecord> records)
    {
        // 本文のある行だけを本文ファイルから読む(本文のない行は結果に含めない)。
        var present = records.Where(r => r.Length > 0).ToList();
        var blobs = _computed.RaceCommentText.ReadAll(present.Select(r => (r.Offset, r.Length)).ToList());
        return present.Select((r, i) => Decode(r, blobs[i])).ToList();
    }

    private static byte[] Encode(RaceComment e)
    {
        // 内容が空なら入れ物ごと空。
        if (e.IsEmpty) { return []; }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8);
        foreach (var text in new[] { e.Mark, e.Comment })
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
            w.Write(bytes.Length);
            w.Write(bytes);
        }
        w.Flush();
        return ms.ToArray();
    }

    private static RaceComment Decode(RaceCommentRecord r, byte[] blob)
    {
        using var br = new BinaryReader(new MemoryStream(blob), System.Text.Encoding.UTF8);
        string Next() => System.Text.Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
        return new RaceComment { RaceCode = new RaceCode(r.RaceCodeS), Mark = Next(), Comment = Next() };
    }
}
