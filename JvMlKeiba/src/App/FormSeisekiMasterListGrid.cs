/*
 * Paints the grid and handles opening a row. Grid_DrawCell draws the group row, the caption row
 * with the sort mark, and data cells whose text and style come from CellText. CellText also
 * supplies the text that TextKey sorts by, so columns without a numeric key sort by what is shown.
 * SortKeyOf gives numeric keys for age, licence year, status, rank and the Heichi result columns,
 * with counts and rates in descending order. Open uses the column to decide whether to edit the
 * check comment, show the Chokyoshi of a Kishu, or show the person in the row.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

public sealed partial class FormSeisekiMasterList
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    private void Open(int col, int row)
    {
        if (RowAt(row) is not { } p) return;
        // A column outside the layout is treated as Name, so the person in the row is opened.
        var c = col >= 0 && col < _layout.Length ? _layout[col] : Col.Name;
        if (c == Col.Comment)
        {
            Checks.Edit(this, _kind, p.Master.Code, NameText.ListName(p.Master.Name));
            return;
        }
        // A Kishu shown as フリー has no ChokyoshiCode and falls through to opening the Kishu.
        if (c == Col.Shozoku && p.Master is KishuMaster { ChokyoshiCode: not "" } k)
        {
            _main.ShowChokyoshi(k.ChokyoshiCode);
            return;
        }
        if (_kind == CheckKind.Kishu) _main.ShowKishu(p.Master.Code);
        else _main.ShowChokyoshi(p.Master.Code);
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintGroupHeader(_grid, e, _groups);
            return;
        }
        if (e.Row == 1)
        {
            // Starts from the column's header alignment; PaintHeader may then add the sort mark
            // for the sorted column.
            var h = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            _sort.PaintHeader(e.Col, ref h);
            _grid.PaintCell(e, _columns[e.Col].Caption, h);
            return;
        }
        var style = GridColumns.CellStyleOf(_columns, e.Col);
        var p = RowAt(e.Row);
        // Rows past the data are painted empty.
        _grid.PaintCell(e, p == null ? "" : CellText(p, _layout[e.Col], ref style), style);
    }

    /// <summary>
    /// 列頭クリックで並べ替える鍵。数値の列は値で、それ以外は表に出す文字で並べる。
    /// </summary>
    private IGridSortKey<SeisekiProfile<SeisekiMaster>> SortKeyOf(Col col) => col switch
    {
        Col.Age => GridSortKey<SeisekiProfile<SeisekiMaster>>.Asc(p => p.Master.Age),
        Col.Issue => GridSortKey<SeisekiProfile<SeisekiMaster>>.Desc(p =>
            int.TryParse(p.Master.IssueYear, CultureInfo.InvariantCulture, out var year) ? year : null),
        Col.Status => GridSortKey<SeisekiProfile<SeisekiMaster>>.Asc(p => p.Master.IsDeleted ? 1 : 0),
        Col.Rank => GridSortKey<SeisekiProfile<SeisekiMaster>>.Asc(p => p.ThisYearRank),
        >= Col.ThisYear1 and <= Col.ThisYearOut =>
            GridSortKey<SeisekiProfile<SeisekiMaster>>.Desc(p => CountSortValue(p.Master.ThisYear.Heichi, (int)col - (int)Col.ThisYear1)),
        Col.ThisYearRate => GridSortKey<SeisekiProfile<SeisekiMaster>>.Desc(p => WinSortValue(p.Master.ThisYear.Heichi)),
        Col.ThisYearRentai => GridSortKey<SeisekiProfile<SeisekiMaster>>.Desc(p => p.Master.ThisYear.Heichi.RentaiRatio),
        >= Col.Total1 and <= Col.TotalOut =>
            GridSortKey<SeisekiProfile<SeisekiMaster>>.Desc(p => CountSortValue(p.Master.Total.Heichi, (int)col - (int)Col.Total1)),
        Col.TotalRate => GridSortKey<SeisekiProfile<SeisekiMaster>>.Desc(p => WinSortValue(p.Master.Total.Heichi)),
        Col.TotalRentai => GridSortKey<SeisekiProfile<SeisekiMaster>>.Desc(p => p.Master.Total.Heichi.RentaiRatio),
        _ => TextKey(col),
    };

    /// <summary>
    /// 文字順になる列の鍵。<see cref="CellText"/> で作った文字で並べる。
    /// </summary>
    private IGridSortKey<SeisekiProfile<SeisekiMaster>> TextKey(Col col) =>
        GridSortKey<SeisekiProfile<SeisekiMaster>>.ByText(_all,
            p => { var style = default(CellStyle); return CellText(p, col, ref style); });

    /// <summary>
    /// セルに出す文字。あわせてセルの色や太字を決める。
    /// </summary>
    private string CellText(SeisekiProfile<SeisekiMaster> p, Col col, ref CellStyle style)
    {
        var s = p.Master;
        // Rows with IsDeleted set are dimmed first; the cases below may add bold or check colours
        // on top.
        CellColors.PaintDim(ref style, s.IsDeleted);
        switch (col)
        {
            case Col.Name:
                style.Bold = true;
                // The name takes the colour of its check mark, if there is one.
                CellColors.PaintCheck(ref style, Checks.Find(_kind, s.Code));
                return NameText.ListName(s.Name);
            case Col.Kana: return NameText.ListKana(s.NameKana);
            case Col.Touzai: return s.Touzai.ToS();
            case Col.Age: return s.Age?.ToString(CultureInfo.InvariantCulture) ?? "";
            case Col.Issue: return s.IssueYear;
            case Col.Status: return s.IsDeleted ? "引退" : "現役";
            case Col.Rank: return p.ThisYearRank?.ToString(CultureInfo.InvariantCulture) ?? "";
            case Col.ThisYear1 or Col.ThisYear2 or Col.ThisYear3 or Col.ThisYearOut:
                // The offset from ThisYear1 picks the item, 0 to 3 for 1着, 2着, 3着 and 着外;
                // ThisYear3, for example, gives 2.
                return ChakuKaisuCells.Count(s.ThisYear.Heichi, (int)col - (int)Col.ThisYear1);
            case Col.ThisYearRate: return ChakuKaisuCells.WinRate(s.ThisYear.Heichi);
            // RentaiRate may also change the style of this cell.
            case Col.ThisYearRentai: return ChakuKaisuCells.RentaiRate(s.ThisYear.Heichi, ref style);
            case Col.Total1 or Col.Total2 or Col.Total3 or Col.TotalOut:
                return ChakuKaisuCells.Count(s.Total.Heichi, (int)col - (int)Col.Total1);
            case Col.TotalRate: return ChakuKaisuCells.WinRate(s.Total.Heichi);
            case Col.TotalRentai: return ChakuKaisuCells.RentaiRate(s.Total.Heichi, ref style);
            case Col.Shozoku:
                // Only a KishuMaster has a Chokyoshi; an empty code is shown as フリー.
                if (s is not KishuMaster k) return "";
                if (k.ChokyoshiCode == "") return "フリー";
                // The colour comes from the check on the Chokyoshi, not on the person in the row.
                CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Chokyoshi, k.ChokyoshiCode));
                return NameText.ListName(k.ChokyoshiRyakusho);
            // Comment column: the row's check comment flattened to one line, or empty when there
            // is no check.
            default: return Checks.Find(_kind, s.Code)?.Comment.ReplaceLineEndings(" ") ?? "";
        }
    }

    /// <summary>
    /// These give the values SortKeyOf uses for the count and win-rate columns; both delegate to
    /// ChakuKaisuCells.
    /// </summary>
    internal static double? CountSortValue(ChakuKaisu c, int item) => ChakuKaisuCells.CountValue(c, item);
    internal static double? WinSortValue(ChakuKaisu c) => ChakuKaisuCells.WinValue(c);
}
