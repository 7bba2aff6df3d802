/*
 * Builds an .xlsx workbook with ClosedXML from in-memory Sheet descriptions. Write places each
 * sheet's loosely typed values into cells, then applies per-column number formats, bold and
 * centered rows, cell fills, merges and freeze panes, all addressed by 0-based indices. Percent
 * and Grouped carry a numeric value together with an Excel number format, so the cells stay
 * numeric while showing percentages or thousands separators. Column widths are estimated by
 * ExcelColumnWidth from the text each value would show, skipping rows up to the last merged row.
 * Every sheet goes into one workbook, which is saved at the end.
 */
using System.Drawing;
using ClosedXML.Excel;

namespace JvMlKeiba.Store;

public static class ExcelBook
{
    public const string FontName = "メイリオ";

    // 行の高さ（ポイント）。
    private const double RowHeight = 18.75;

    /// <summary>1枚のシートのxlsxを作る。</summary>
    public static void Write(string path, Sheet sheet) => Write(path, [sheet]);

    /// <summary>シートごとに書き込んでxlsxを作る。</summary>
    public static void Write(string path, IEnumerable<Sheet> sheets)
    {
        // The workbook is disposed when Write returns, after SaveAs has written the file.
        using var workbook = new XLWorkbook();
        // ブックの既定フォントをメイリオにする。後から追加したシートにも引き継がれる。
        // フォント名に加えて、フォント系統（Font Scheme = None）と文字セット（シフトJIS）も指定する。
        workbook.Style.Font.FontName = FontName;
        workbook.Style.Font.FontScheme = XLFontScheme.None;
        workbook.Style.Font.FontCharSet = XLFontCharSet.ShiftJIS;
        // Sets the default height of every row in every sheet added afterwards.
        workbook.RowHeight = RowHeight;

        foreach (var sheet in sheets)
        {
            var ws = workbook.Worksheets.Add(sheet.Name);
            for (var r = 0; r < sheet.Rows.Count; r++)
            {
                var row = sheet.Rows[r];
                for (var c = 0; c < row.Count; c++)
                {
                    // ClosedXML cells are 1-based, so index (0, 0) lands in A1.
                    var cell = ws.Cell(r + 1, c + 1);
                    switch (row[c])
                    {
                        // A null value leaves the cell blank, so the default branch below never
                        // sees null.
                        case null:
                            break;
                        case int i:
                            cell.Value = i;
                            break;
                        case long l:
                            cell.Value = l;
                            break;
                        case double d:
                            cell.Value = d;
                            break;
                        case Percent p: // 値は小数。パーセントで表示する書式を合わせる
                            // Excel's % format multiplies by 100 for display, so Value 12.5 with
                            // Digits 1 is stored as 0.125 under "0.0%" and still shows 12.5%.
                            cell.Value = p.Value / 100.0;
                            cell.Style.NumberFormat.Format = p.Format;
                            break;
                        case Grouped g: // 値は数値。桁区切り（と +）の表示を書式で付ける
                            cell.Value = g.Value;
                            cell.Style.NumberFormat.Format = g.Format;
                            break;
                        default:
                            // Any other type is written as its ToString text, so it becomes a text
                            // cell.
                            cell.Value = row[c]!.ToString();
                            break;
                    }
                    // 値が数値のときだけ列の数値書式を当てる。
                    if (row[c] is (int or long or double)
                        && sheet.ColumnFormats.TryGetValue(c, out var nf)) cell.Style.NumberFormat.Format = nf;
                    // Centering reaches only the columns this row actually has.
                    if (sheet.CenterColumns.Contains(c))
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }
                // Bold and centering apply to the whole worksheet row, including cells past the
                // row's last value.
                if (sheet.BoldRows.Contains(r)) ws.Row(r + 1).Style.Font.Bold = true;
                if (sheet.CenterRows.Contains(r))
                    ws.Row(r + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            // Fill coordinates are not checked against Rows, so they may colour cells that hold no
            // value.
            foreach (var ((r, c), color) in sheet.Fills)
                ws.Cell(r + 1, c + 1).Style.Fill.BackgroundColor = XLColor.FromColor(color);
            // 列幅は結合した行より下の行だけから算出する。結合した行の値は
            // 右側の列へ張り出すため、列幅の算出に含めると右側の列が広くなりすぎる。
            var widthFrom = sheet.Merges.Count > 0 ? sheet.Merges.Max(m => m.Row) + 1 : 0;
            SetColumnWidths(ws, sheet, widthFrom);
            // 必要な列数（列の開始位置から数えて結合する列数）だけを結合する。
            foreach (var (row, startCol, span) in sheet.Merges)
            {
                // A span of 0 or 1 covers a single cell at most, so nothing is merged.
                if (span <= 1) continue;
                // The end column is inclusive, so startCol 2 with span 3 merges columns C through
                // E of that row.
                ws.Range(row + 1, startCol + 1, row + 1, startCol + span).Merge();
            }

            // Freezing is skipped for 0, so the view keeps no frozen panes.
            if (sheet.FreezeRows > 0) ws.SheetView.FreezeRows(sheet.FreezeRows);
            if (sheet.FreezeColumns > 0) ws.SheetView.FreezeColumns(sheet.FreezeColumns);
        }
        workbook.SaveAs(path);
    }

    /// <summary>列幅は内容に合わせる。widthFrom より前の行と Sheet.NoWidthRows の行は
    /// 列幅の算出に含めない。</summary>
    private static void SetColumnWidths(IXLWorksheet ws, Sheet sheet, int widthFrom)
    {
        var widths = new Dictionary<int, double>();
        for (var r = widthFrom; r < sheet.Rows.Count; r++)
        {
            if (sheet.NoWidthRows.Contains(r)) continue; // 凡例等は横幅に関与させない
            var row = sheet.Rows[r];
            // The row's bold flag widens its text by the bold factor in ExcelColumnWidth.Of.
            var bold = sheet.BoldRows.Contains(r);
            for (var c = 0; c < row.Count; c++)
            {
                // Percent and Grouped fall through to ToString, so width is measured on "12.5%" or
                // on the Grouped Text.
                var text = ExcelColumnWidth.TextOf(row[c], sheet.ColumnFormats.GetValueOrDefault(c));
                // Each column keeps the widest estimate seen across the measured rows.
                widths[c] = Math.Max(widths.GetValueOrDefault(c),
                    ExcelColumnWidth.Of(text, bold));
            }
        }
        foreach (var (c, w) in widths)
            if (w > 0) ws.Column(c + 1).Width = w;
    }

    /// <summary>Fills は（行, 列）を0始まりで指す。ColumnFormats は列（0始まり）を指す。</summary>
    public sealed record Sheet(
        string Name,
        IReadOnlyList<IReadOnlyList<object?>> Rows)
    {
        public ISet<int> BoldRows { get; init; } = new HashSet<int>();
        public int FreezeRows { get; init; }
        public int FreezeColumns { get; init; }
        public IReadOnlyDictionary<int, string> ColumnFormats { get; init; }
            = new Dictionary<int, string>();
        public IReadOnlyDictionary<(int Row, int Col), Color> Fills { get; init; }
            = new Dictionary<(int Row, int Col), Color>();
        public IReadOnlyList<(int Row, int StartCol, int Span)> Merges { get; init; }
            = new List<(int Row, int StartCol, int Span)>();
        public ISet<int> CenterRows { get; init; } = new HashSet<int>();
        public ISet<int> CenterColumns { get; init; } = new HashSet<int>();
        // 列幅の自動調整の対象から外す行（0始まり）。
        public ISet<int> NoWidthRows { get; init; } = new HashSet<int>();
    }

    /// <summary>割合列の値とその桁数。値は 0〜100 のパーセント単位のままにしている。</summary>
    public readonly record struct Percent(double Value, int Digits)
    {
        /// <summary>
        /// Digits 2 gives "0.00%"; Digits 0 gives "0%".
        /// </summary>
        public string Format => Digits > 0 ? "0." + new string('0', Digits) + "%" : "0%";

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, so Value 12.34 with Digits 1
        /// gives "12.3%".
        /// </summary>
        public override string ToString() =>
            Value.ToString("F" + Digits, System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>桁区切り（と +）の表示指定を持つ数値の列の値。値は数値のままにしてある
    /// （表示文字列のままだと Excel 上で文字列になるため）。Text は表示用の文字列。</summary>
    public readonly record struct Grouped(double Value, int Digits, bool Plus, string Text)
    {
        public string Format
        {
            get
            {
                var core = Digits > 0 ? "#,##0." + new string('0', Digits) : "#,##0";
                // With Plus and Digits 2 the format is "+#,##0.00;-#,##0.00;0": positives get a
                // plus sign, negatives a minus, and zero shows as plain 0.
                return Plus ? $"+{core};-{core};0" : core;
            }
        }

        public override string ToString() => Text;
    }
}

/// <summary>
/// Excel 出力の列幅計算。半角文字はおおよそ 1.25 文字、全角文字（かな・漢字）は 2.15 文字分の
/// 幅として見積もり、余白を足す。
/// </summary>
public static class ExcelColumnWidth
{
    private const double Half = 1.25;
    private const double Full = 2.15;
    private const double Padding = 1.2;
    private const double BoldScale = 1.05;
    private const double Max = 80; // 極端に長い文章で列が横に広がりすぎないための上限

    /// <summary>文字列の表示幅を見積もる。太字のときは幅の測定値を 5% 上げる。</summary>
    public static double Of(string text, bool bold = false)
    {
        if (string.IsNullOrEmpty(text)) return 0; // 空行などは横幅に影響させない
        // Bold scaling applies before padding: "abc" gives 3 × 1.25 + 1.2 = 4.95, and two kanji
        // give 2 × 2.15 + 1.2 = 5.5.
        var width = text.Sum(c => IsHalf(c) ? Half : Full) * (bold ? BoldScale : 1) + Padding;
        // Any estimate above 80 is capped at 80.
        return Math.Min(width, Max);
    }

    /// <summary>列幅の算出用に、列値を文字列に直す。double は列の書式を反映する。null は空文字。</summary>
    public static string TextOf(object? value, string? format)
    {
        var text = value switch
        {
            null => "",
            int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture),
            long l => l.ToString(System.Globalization.CultureInfo.InvariantCulture),
            double d => d.ToString(format ?? "0.####", System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString()!,
        };
        return text;
    }

    // U+0100 未満の文字と半角カナを半角とみなす。
    private static bool IsHalf(char c) => c < 0x100 || (c >= '｡' && c <= 'ﾟ');
}
