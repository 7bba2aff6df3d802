/*
 * Stores per-horse race comments in the computed store under a key of race code followed by horse
 * code, with five length-prefixed UTF-8 texts kept in a separate text file. Save appends only the
 * non-empty bodies and records each body's offset and length; reads fetch bodies by those offsets,
 * for an exact key, a race-code prefix, or the "ByUma" index by horse code. Unlike race comments,
 * records with an empty body are still returned, carrying only their codes.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>SE_RACE_UMA_INFO のリポジトリ（計算 DB の専用入れ物に格納）。</summary>
public sealed class RaceUmaCommentRepository
{
    private readonly ComputedStore _computed;

    public RaceUmaCommentRepository(ComputedStore computed) => _computed = computed;

    public RaceUmaComment? Find(RaceCode raceCode, string umaCode)
    {
        var r = _computed.RaceUmaComment.Find(raceCode.Value + umaCode);
        return r is null ? null : ToEntities([r.Value])[0];
    }

    public List<RaceUmaComment> FindByRaceCode(RaceCode raceCode) => ToEntities(_computed.RaceUmaComment.Scan(raceCode.Value));

    /// <summary>
    /// Index scan results are re-sorted by race code with ordinal comparison, so a horse's comments
    /// come back in race-code order.
    /// </summary>
    public List<RaceUmaComment> FindByUmaCode(string umaCode) =>
        ToEntities(_computed.RaceUmaComment.ScanBy("ByUma", umaCode))
            .OrderBy(e => e.RaceCode.Value, StringComparer.Ordinal).ToList();

    public List<RaceUmaComment> FindByRaceCodePrefix(string prefix) => ToEntities(_computed.RaceUmaComment.Scan(prefix));

    public long Count() => _computed.RaceUmaComment.Count();

    public int Save(IReadOnlyList<RaceUmaComment> list)
    {
        if (list.Count == 0) { return 0; }
        var encoded = list.Select(Encode).ToList();
        // 大半が空の内容を含むので、空のものは計算 DB の本文ファイルに書かない(空は長さ 0、
        // 読みでは空文字列)。長さ 0 の本文は O_DIRECT 込みで丸々の I/O 無駄になる。
        long[] offsets = _computed.RaceUmaCommentText.AppendAll(encoded.Where(b => b.Length != 0).ToList());
        var records = new List<RaceUmaCommentRecord>(list.Count);
        // o advances only on non-empty bodies, keeping it aligned with offsets, which has one
        // entry per appended body; an empty comment gets Offset 0 and Length 0.
        var o = 0;
        for (var i = 0; i < list.Count; i++)
        {
            var r = new RaceUmaCommentRecord
            {
                Length = encoded[i].Length,
                Offset = encoded[i].Length != 0 ? offsets[o++] : 0,
            };
            FixedAscii.Write(r.RaceCode.AsSpan(), list[i].RaceCode.Value);
            FixedAscii.Write(r.UmaCode.AsSpan(), list[i].UmaCode);
            records.Add(r);
        }
        return _computed.RaceUmaComment.Put(records);
    }

    public IDisposable KeepOpen() => _computed.RaceUmaComment.KeepOpen();

    private List<RaceUmaComment> ToEntities(IReadOnlyList<RaceUmaCommentRecord> records)
    {
        // Every record is read, including those of length 0, so blobs lines up index by index with
        // records.
        var blobs = _computed.RaceUmaCommentText.ReadAll(records.Select(r => (r.Offset, r.Length)).ToList());
        return records.Select((r, i) => Decode(r, blobs[i])).ToList();
    }

    private static byte[] Encode(RaceUmaComment e)
    {
        // 内容が空なら入れ物ごと空。
        if (e.IsEmpty) { return []; }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8);
        foreach (var text in new[]
        {
            e.StableComment,
            e.ResultComment,
            e.NextRaceComment,
            e.AdditionalComment,
            e.PersonalComment,
        })
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
            w.Write(bytes.Length);
            w.Write(bytes);
        }
        w.Flush();
        return ms.ToArray();
    }

    private static RaceUmaComment Decode(RaceUmaCommentRecord r, byte[] blob)
    {
        var e = new RaceUmaComment { RaceCode = new RaceCode(r.RaceCodeS), UmaCode = r.UmaCodeS };
        // A zero-length blob came from an empty comment; returning early avoids reading a length
        // prefix that isn't there and leaves all five texts unset.
        if (blob.Length == 0) { return e; }
        using var br = new BinaryReader(new MemoryStream(blob), System.Text.Encoding.UTF8);
        string Next() => System.Text.Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
        e.StableComment = Next();
        e.ResultComment = Next();
        e.NextRaceComment = Next();
        e.AdditionalComment = Next();
        e.PersonalComment = Next();
        return e;
    }
}
