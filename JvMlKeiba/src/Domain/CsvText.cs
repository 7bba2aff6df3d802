using System.IO;
using System.Text;

namespace JvMlKeiba.Domain;

/// <summary>
/// CSV の読み書き（RFC 4180）。書くときは BOM 付き UTF-8・CRLF で、カンマ・引用符・改行を含む値だけ "" で囲む。
/// 読むときは先頭行を見出しとし、1行を「見出し → 値」の辞書にする（足りない列は空文字）。
/// </summary>
public static class CsvText
{
    private static readonly Encoding Utf8Bom = new UTF8Encoding(true);

    /// <summary>見出し付きの CSV を1行ずつ読む。<paramref name="encoding"/> が null なら UTF-8（BOM は読み飛ばす）。</summary>
    public static IEnumerable<Dictionary<string, string>> Read(string path, Encoding? encoding = null)
    {
        // A BOM in the file takes precedence over the given encoding.
        using var reader = new StreamReader(path, encoding ?? Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string[]? header = null;
        foreach (var fields in Parse(reader))
        {
            if (header == null)
            {
                // Header names are trimmed but values are not. With a duplicate name, the later
                // column wins.
                header = fields.Select(f => f.Trim()).ToArray();
                continue;
            }
            // A blank line parses as a single empty field. A one-column row with an empty value is
            // skipped the same way.
            if (fields.Count == 1 && fields[0] == "") continue; // 空行
            var row = new Dictionary<string, string>(header.Length, StringComparer.Ordinal);
            for (var i = 0; i < header.Length; i++)
                row[header[i]] = i < fields.Count ? fields[i] : "";
            yield return row;
        }
    }

    /// <summary>見出しの行と本文の行を書く。</summary>
    public static void Write(string path, IReadOnlyList<string> columns, IEnumerable<IReadOnlyList<string>> rows)
        => WriteRows(path, new[] { columns }.Concat(rows));

    /// <summary>行をそのまま書く（見出しも本文の1行として渡す）。</summary>
    public static void WriteRows(string path, IEnumerable<IReadOnlyList<string>> rows)
    {
        using var writer = new StreamWriter(path, false, Utf8Bom);
        foreach (var row in rows)
        {
            writer.Write(string.Join(",", row.Select(Escape)));
            writer.Write("\r\n");
        }
    }

    /// <summary>カンマ・引用符・改行を含む値を "" で囲み、中の " を "" にする。</summary>
    public static string Escape(string? value)
    {
        value ??= "";
        return value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>CSV を行（値の並び）に分ける。引用符の中の改行は値の一部。</summary>
    public static IEnumerable<List<string>> Parse(TextReader reader)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        // Tracks whether the current row has any characters, so a trailing newline does not yield
        // an extra empty row.
        var any = false;
        int c;
        while ((c = reader.Read()) >= 0)
        {
            any = true;
            var ch = (char)c;
            if (quoted)
            {
                // A doubled quote inside quotes is one literal quote.
                if (ch != '"') sb.Append(ch);
                else if (reader.Peek() == '"') { reader.Read(); sb.Append('"'); }
                else quoted = false;
                continue;
            }
            switch (ch)
            {
                // A quote mid-field also starts quoting. Text after the closing quote is appended
                // to the same value.
                case '"': quoted = true; break;
                case ',': fields.Add(sb.ToString()); sb.Clear(); break;
                // CRLF counts as one line break. A lone CR also ends a row.
                case '\r':
                    if (reader.Peek() == '\n') reader.Read();
                    goto case '\n';
                case '\n':
                    fields.Add(sb.ToString());
                    sb.Clear();
                    yield return fields;
                    fields = [];
                    any = false;
                    break;
                default: sb.Append(ch); break;
            }
        }
        // A last row without a newline is still returned. Empty input yields no rows.
        if (any)
        {
            fields.Add(sb.ToString());
            yield return fields;
        }
    }
}
