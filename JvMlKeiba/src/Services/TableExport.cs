/*
 * Turns string tables into export files: the Excel writers stack the condition block from
 * ExportHeader.Rows, header rows kept as text, and body cells typed by ValueOf, while the CSV
 * writers stack the same rows as plain strings. The Excel row offsets hard-code a three-row
 * condition block, so bold, freeze and no-width row numbers are shifted by 3. SheetName keeps each
 * sheet name legal and unique within one workbook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JvMlKeiba.Domain;
using JvMlKeiba.Store;
using static JvMlKeiba.Store.ExcelBook;

namespace JvMlKeiba.Services;

/// <summary>
/// CSV/Excel の書き出しで、上に置く条件の行と本文の書き方（どのセルを数値型にするか）を 1 か所で決める。
/// </summary>
public static class TableExport
{
    /// <summary>
    /// 条件の3行と見出し1行の下に、本文を型付きで書く1シートの Excel。
    /// </summary>
    public static void SaveExcel(string path, string sheetName, IReadOnlyList<string> condition, IReadOnlyList<string> captions, IEnumerable<IReadOnlyList<string>> rows)
    {
        // Indexes 0 to 2 hold the condition block, so the captions land at index 3, which is why
        // rows 0 and 3 are bold and four rows are frozen.
        var table = ExportHeader.Rows(condition, null).Select(r => (IReadOnlyList<object>)r.Cast<object>().ToList()).ToList();
        table.Add(captions.Cast<object>().ToList());
        table.AddRange(rows.Select(r => (IReadOnlyList<object>)r.Select(ValueOf).ToList()));
        ExcelBook.Write(path, new[] { new Sheet(sheetName, table) { BoldRows = new HashSet<int> { 0, 3 }, FreezeRows = 4, NoWidthRows = ExportHeader.NoWidthRows } });
    }

    /// <summary>表ごとに1シートを持つ1冊の Excel を書く。各シートの上には条件の3行を置く。</summary>
    public static void SaveExcel(string path, IReadOnlyList<string> condition, IEnumerable<Table> tables)
    {
        // Shared by every sheet in the workbook, so a repeated table name gets a numbered suffix.
        var names = new HashSet<string>();
        ExcelBook.Write(path, tables.Select(t =>
        {
            var table = ExportHeader.Rows(condition, t.Note).Select(r => (IReadOnlyList<object>)r.Cast<object>().ToList()).ToList();
            // Rows before HeaderRows stay strings even if they look numeric; only later rows go
            // through ValueOf.
            table.AddRange(t.Rows.Select((r, i) => i < t.HeaderRows ? (IReadOnlyList<object>)r.Cast<object>().ToList() : r.Select(ValueOf).ToList()));
            var boldRows = new HashSet<int> { 0 };
            for (var i = 0; i < t.HeaderRows; i++) boldRows.Add(3 + i);
            var noWidthRows = ExportHeader.NoWidthRows;
            foreach (var i in t.NoWidthRows ?? Array.Empty<int>()) noWidthRows.Add(3 + i); // 条件の3行の分だけ番号を送る
            return new Sheet(SheetName(t.Name, names), table) { BoldRows = boldRows, FreezeRows = 3 + t.HeaderRows, NoWidthRows = noWidthRows };
        }).ToList());
    }

    /// <summary>1表を条件の行の下に書く CSV。CSV は値を型で区別できないので本文は文字列のまま書く。</summary>
    public static void SaveCsv(string path, IReadOnlyList<string> condition, Table table)
    {
        var rows = ExportHeader.Rows(condition, table.Note).Cast<IReadOnlyList<string>>().ToList();
        rows.AddRange(table.Rows);
        CsvText.WriteRows(path, rows);
    }

    /// <summary>Excel のシート名は31字までで、<c>[ ] : * ? / \</c> を使えない。
    /// 使えない字を除いて前後の空白を落とし、名前が被ったら番号を後ろにつけて避ける。</summary>
    public static string SheetName(string name, ISet<string> used)
    {
        var sheetName = new string((name ?? "").Where(c => "\\/?*[]:".IndexOf(c) < 0).ToArray()).Trim();
        if (sheetName == "") sheetName = "Sheet";
        if (sheetName.Length > 31) sheetName = sheetName.Substring(0, 31);

        var result = sheetName;
        // used.Add returns false while the name is taken, so n counts from 2: "Race", then
        // "Race(2)", "Race(3)"; a 31-character base is cut to its first 28 characters plus "(2)".
        for (var n = 2; !used.Add(result); n++)
        {
            var suffix = $"({n})";
            result = (sheetName.Length + suffix.Length > 31 ? sheetName.Substring(0, 31 - suffix.Length) : sheetName) + suffix;
        }
        return result;
    }

    /// <summary>条件の行と見出し1行の下に本文を書く CSV。</summary>
    public static void SaveCsv(string path, IReadOnlyList<string> condition, IReadOnlyList<string> captions, IEnumerable<IReadOnlyList<string>> rows)
    {
        var table = ExportHeader.Rows(condition, null).Cast<IReadOnlyList<string>>().ToList();
        table.Add(captions);
        table.AddRange(rows);
        CsvText.WriteRows(path, table);
    }

    /// <summary>1シートの表。Rows[0..<see cref="HeaderRows"/>) は文字列で、残りは ValueOf で型を付ける。
    /// NoWidthRows には Rows の中の行番号を渡す（0 が Rows の先頭行）。</summary>
    public sealed record Table(string Name, IReadOnlyList<IReadOnlyList<string>> Rows, int HeaderRows, IReadOnlyCollection<int>? NoWidthRows = null, string? Note = null);

    // ── 数値のセルと書式付きセル ──

    /// <summary>桁区切り付きの数値（例: 1,234 や +12,345.6）。</summary>
    private static readonly Regex GroupedNumber = new(@"^[+-]?[1-9]\d{0,2}(,\d{3})+(\.\d+)?$", RegexOptions.CultureInvariant);

    public static object ValueOf(string text)
    {
        if (string.IsNullOrEmpty(text)) return null!;

        // "12.50%" recurses on "12.50", gets a double, and yields Percent(12.5, 2 decimals);
        // "1,234%" fails here because the inner value is Grouped, then falls through and stays
        // text.
        if (text.Length > 1 && text[^1] == '%')
        {
            var inner = ValueOf(text[..^1]);
            if (inner is int or double)
            {
                var number = text[..^1];
                var point = number.IndexOf('.');
                return new Percent(double.Parse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
                    point < 0 ? 0 : number.Length - point - 1);
            }
        }

        // "+1,234.5" becomes Grouped(1234.5, 1 decimal, plus sign shown, original text); "0,123"
        // does not match because a group must start with 1 to 9.
        if (GroupedNumber.IsMatch(text))
        {
            var plain = text.Replace(",", "");
            var point = plain.IndexOf('.');
            return new Grouped(double.Parse(plain, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
                point < 0 ? 0 : plain.Length - point - 1, text[0] == '+', text);
        }

        var sign = text[0] == '+' || text[0] == '-';
        var unsigned = sign ? text[1..] : text;
        // Only ASCII digits and dots after one optional sign pass, so exponents, spaces and stray
        // commas stay text.
        if (unsigned.Length == 0 || unsigned.Any(c => !char.IsAsciiDigit(c) && c != '.'))
            return text;
        // A leading zero before another digit, as in "007", keeps the value as text so its zeros
        // survive; "0.5" still parses.
        if (unsigned.Length > 1 && unsigned[0] == '0' && unsigned[1] != '.')
            return text;
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            return text;
        if (unsigned.Contains('.'))
            return value;
        // Whole numbers outside the int range, e.g. "3000000000", stay text rather than becoming a
        // double.
        if (value < int.MinValue || value > int.MaxValue) return text;
        return (int)value;
    }
}
