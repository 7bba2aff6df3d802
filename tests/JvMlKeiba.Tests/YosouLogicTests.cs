/*
 * Checks list-name folding and a CSV write-then-read round trip through a temporary file, which is
 * deleted afterwards.
 */
using System.IO;
using JvMlKeiba.Domain;

namespace JvMlKeiba.Tests;

/// <summary>予想ロジックの保存形式と評価（YosouLogicTests.Logic.cs）、名前・CSV の表記の規則。</summary>
public partial class YosouLogicTests
{
    [Fact]
    public void NameText_ListName_FoldsFullWidthAndDropsSpaces()
    {
        // Full-width letters and digits become half-width, and both ASCII and ideographic spaces
        // are removed.
        Assert.Equal("ABC1", NameText.ListName("Ａ Ｂ　Ｃ１ "));
        Assert.Equal("ｱｲ", NameText.ListName("ｱ ｲ"));
    }

    [Fact]
    public void CsvText_QuotesCommasQuotesAndNewlines_AndReadsThemBack()
    {
        var path = Path.GetTempFileName();
        try
        {
            CsvText.Write(path, ["race_code", "comment"], [["2026120506030211", "良い, \"強い\""], ["x", "1行目\r\n2行目"]]);
            // Fields containing a comma or quote are quoted with inner quotes doubled, and rows
            // end with CRLF.
            Assert.StartsWith("race_code,comment\r\n2026120506030211,\"良い, \"\"強い\"\"\"\r\n", File.ReadAllText(path));

            var rows = CsvText.Read(path).ToList();
            Assert.Equal(2, rows.Count);
            Assert.Equal("良い, \"強い\"", rows[0]["comment"]);
            Assert.Equal("1行目\r\n2行目", rows[1]["comment"]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
