namespace JvMlKeiba.Domain.Baken;

/// <summary>オッズの表を出力用の行にする（前後の空白を落とし、空の行を除く）。</summary>
public static class OddsExportRows
{
    /// <summary>見出し（先頭 <paramref name="fixedRows"/> 行）は残し、本文は空の行を除く。文字は前後の空白を落とす。</summary>
    public static string[][] Clean(IEnumerable<IReadOnlyList<string>> rows, int fixedRows) =>
        rows.Select(r => r.Select(t => (t ?? "").Trim()).ToArray())
            .Where((r, i) => i < fixedRows || r.Any(t => t != ""))
            .ToArray();

    /// <summary>見出しの下に本文の行があるか。</summary>
    public static bool HasBody(IReadOnlyList<IReadOnlyList<string>> rows, int fixedRows) =>
        rows.Skip(fixedRows).Any(r => r.Any(t => !string.IsNullOrWhiteSpace(t)));
}
