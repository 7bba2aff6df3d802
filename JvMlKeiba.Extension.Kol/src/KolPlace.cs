/*
 * Converts between the two place numberings with one ten-entry table, whose index is the source's
 * place code and whose value is the JRA code.
 */
using System.Globalization;

namespace JvMlKeiba.Extension.Kol;

/// <summary>
/// 競馬道のコードの場コードと JRA の場コードの対応。
/// </summary>
public static class KolPlace {
    /// <summary>添字＝競馬道のコードの場コード（0〜9）。</summary>
    private static readonly string[] JraByKol = ["08", "09", "07", "10", "05", "06", "03", "04", "01", "02"];

    /// <summary>
    /// 競馬道のコードの場コードを JRA の場コードにします。中央ではないときは <c>null</c>。
    /// </summary>
    public static string? ToJra(string kolPlaceCode) =>
        int.TryParse(kolPlaceCode, NumberStyles.None, CultureInfo.InvariantCulture, out var code) && code is >= 0 and <= 9
            ? JraByKol[code]
            : null;

    /// <summary>JRA の場コードを競馬道のコードの場コードにします（中央以外なら <c>null</c>）。</summary>
    public static string? FromJra(string jraPlaceCode) {
        // Lookup is an exact string match, so only two-digit codes such as "08" are found.
        var index = Array.IndexOf(JraByKol, jraPlaceCode);
        // The index comes back as two digits, for example "00" for "08".
        return index < 0 ? null : index.ToString("D2", CultureInfo.InvariantCulture);
    }
}
