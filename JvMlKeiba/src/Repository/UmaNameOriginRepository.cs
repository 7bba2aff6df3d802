/*
 * Reads the HY record for an uma code and decodes a fixed Shift_JIS text field from it, trimmed
 * and normalized, or returns "".
 */
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>馬名の意味由来（HY レコード）の取得。</summary>
public sealed class UmaNameOriginRepository {
    private readonly JvDataStore _store;

    public UmaNameOriginRepository(JvDataStore store) => _store = store;

    /// <summary>馬名の意味由来。HY レコード未登録・短すぎる・データ区分 0（削除）は空文字。</summary>
    public string FindByUmaCode(string umaCode) {
        if (string.IsNullOrWhiteSpace(umaCode)) return "";
        var raw = _store.Get(RecordKinds.HY, umaCode);
        // Records shorter than the HY layout are treated as missing, and a '0' at byte 2 marks a
        // deleted record.
        return raw == null || raw.Length < RecordKinds.HY.Length || raw[2] == (byte)'0'
            ? ""
            : NameText.Normalize(JvRecords.TrimJa(Sjis.GetString(raw, 57, 64)));
    }

    /// <summary>
    /// On .NET Core, code page 932 needs the code pages encoding provider registered before this
    /// type is first used.
    /// </summary>
    private static readonly Encoding Sjis = Encoding.GetEncoding(932);
}
