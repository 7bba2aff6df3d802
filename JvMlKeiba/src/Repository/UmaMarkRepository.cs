/*
 * Keeps user-chosen marks per race and horse in the computed RaceUmaMark store. The key is the
 * race code followed by the horse code, and a ByUma index covers the horse code. Every reader
 * drops records whose mark reads back empty, so saving an empty mark makes that pair look
 * unmarked.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>ユーザー任意印 (診断画面の印) を保存する (キー=レースコード+馬コード)。
/// 同じキーへの保存は置換、それ以外の行は残す。</summary>
public sealed class UmaMarkRepository
{
    private readonly ComputedStore _computed;

    public UmaMarkRepository(ComputedStore computed) => _computed = computed;

    public IDisposable KeepOpen() => _computed.RaceUmaMark.KeepOpen();

    /// <summary>レースの 印: 馬コード → 印(空以外)。</summary>
    public Dictionary<string, string> FindByRaceCode(RaceCode raceCode) =>
        _computed.RaceUmaMark.Scan(raceCode.Value).Where(r => r.MarkS != "")
            .ToDictionary(r => r.UmaCodeS, r => r.MarkS, StringComparer.Ordinal);

    /// <summary>前方一致で複数レースの 印: レースコード+馬コード → 印(ゼロ件は空の辞書)。</summary>
    public Dictionary<string, string> FindByRaceCodePrefix(string prefix) =>
        _computed.RaceUmaMark.Scan(prefix).Where(r => r.MarkS != "")
            .ToDictionary(r => r.RaceCodeS + r.UmaCodeS, r => r.MarkS, StringComparer.Ordinal);

    /// <summary>馬コードで全レースを引いて、レースコード → 印 (RaceUmaMark の ByUma 索引を引く)。</summary>
    public Dictionary<string, string> FindByUmaCode(string umaCode) =>
        _computed.RaceUmaMark.ScanBy("ByUma", umaCode).Where(r => r.MarkS != "")
            .ToDictionary(r => r.RaceCodeS, r => r.MarkS, StringComparer.Ordinal);

    /// <summary>指定 レース×馬 の 印 (無ければ null)。</summary>
    public string? Find(RaceCode raceCode, string umaCode) =>
        _computed.RaceUmaMark.Find(raceCode.Value + umaCode) is { } r && r.MarkS != "" ? r.MarkS : null;

    /// <summary>追加 or （同 レース×馬 の印）置換。キー不在の行は残す。件数 を返す。</summary>
    public int Save(IEnumerable<(RaceCode RaceCode, string UmaCode, string Mark)> marks) =>
        _computed.RaceUmaMark.Put(marks.Select(m =>
        {
            var r = new RaceUmaMarkRecord();
            FixedAscii.Write(r.RaceCode.AsSpan(), m.RaceCode.Value);
            FixedAscii.Write(r.UmaCode.AsSpan(), m.UmaCode);
            // The mark goes through the UTF-8 writer, so it can hold non-ASCII text, while both
            // codes use the ASCII writer.
            FixedUtf8.Write(r.Mark.AsSpan(), m.Mark);
            return r;
        }));

    public long Count() => _computed.RaceUmaMark.Count();
}
