/*
 * Reads jockey master (KS) records from the raw JV data store by jockey code. They are either
 * fully parsed through SeisekiMasterParser or, in FindRyakusho, decoded only far enough to get the
 * short name.
 */
using System.Text;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Jv;

namespace JvMlKeiba.Repository;

public sealed class KishuRepository
{
    private static readonly Encoding Sjis = Encoding.GetEncoding(932);
    private readonly JvDataStore _store;

    public KishuRepository(JvDataStore store)
    {
        _store = store;
    }

    public KishuMaster? FindByKishuCode(string kishuCode)
    {
        if (string.IsNullOrWhiteSpace(kishuCode)) return null;
        // KS の主キーは 騎手コード
        return SeisekiMasterParser.ParseKS(_store.Get(RecordKinds.KS, kishuCode));
    }

    /// <summary>
    /// Scans KS records with an empty prefix and drops every record that the parser returns null
    /// for.
    /// </summary>
    public List<KishuMaster> FindAll() =>
        _store.Scan(RecordKinds.KS, "")
            .Select(SeisekiMasterParser.ParseKS)
            .Where(e => e != null).Select(e => e!).ToList();

    /// <summary>騎手の略称 (KS KishuRyakusho)。無ければ null。</summary>
    public string? FindRyakusho(string kishuCode)
    {
        if (string.IsNullOrWhiteSpace(kishuCode)) return null;
        var raw = _store.Get(RecordKinds.KS, kishuCode);
        if (raw == null) return null;
        // GetString throws if raw is shorter than RecordKinds.KS.Length bytes. The bytes are
        // decoded as code page 932 (Shift_JIS) before SetDataB slices the text.
        var text = Sjis.GetString(raw, 0, RecordKinds.KS.Length);
        var r = new JVData_Struct.JV_KS_KISHU();
        r.SetDataB(ref text);
        var name = JvRecords.TrimJa(r.KishuRyakusho);
        return name == "" ? null : name;
    }
}
