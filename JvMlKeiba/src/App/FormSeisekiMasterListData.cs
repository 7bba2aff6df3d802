/*
 * Holds the data behind the grid. Reload builds the full ranked list from the SeisekiMaster
 * service into _all, and ApplyFilter narrows it through Hit and the current sort into _rows, which
 * the grid draws. RowAt maps grid rows to _rows, and CheckTargetOf turns a cell into the person a
 * check mark applies to. The service and column events subscribed in the constructor are dropped
 * when the form closes.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

public sealed partial class FormSeisekiMasterList
{
    private List<SeisekiProfile<SeisekiMaster>> _all = [];
    private List<SeisekiProfile<SeisekiMaster>> _rows = [];

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Reload();
        // The width is the grid width plus room for a vertical scroll bar, the window frame (Width
        // minus ClientSize.Width) and BORDER_WIDTH.
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth
            + (Width - ClientSize.Width) + BORDER_WIDTH, int.MaxValue, true);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.Check.Changed -= OnCheckChanged;
        _main.Services.DataStore.Changed -= Reload;
        ColumnVisibility.Changed -= OnColumnVisibilityChanged;
        base.OnFormClosed(e);
    }

    private void OnCheckChanged()
    {
        // With チェックのみ on, a check change can add or remove rows, so the list is filtered again;
        // otherwise only name colours and comments change and a repaint is enough.
        if (_checkedOnly.Checked) ApplyFilter();
        else _grid.Invalidate();
    }

    // ---- 行を作る -----------------------------------------------------

    private void Reload()
    {
        var svc = _main.Services.SeisekiMaster;
        // Both branches copy into SeisekiProfile<SeisekiMaster> so the rest of the form handles
        // one type. Default order is this year's rank ascending with unranked last, then more
        // total Heichi firsts, then code; two unranked people with 10 and 5 firsts come in that
        // order after every ranked one.
        _all = [.. (_kind == CheckKind.Kishu
                ? svc.BuildKishuList().Select(p => new SeisekiProfile<SeisekiMaster> { Master = p.Master, ThisYearRank = p.ThisYearRank })
                : svc.BuildChokyoshiList().Select(p => new SeisekiProfile<SeisekiMaster> { Master = p.Master, ThisYearRank = p.ThisYearRank }))
            .OrderBy(p => p.ThisYearRank ?? int.MaxValue)
            .ThenByDescending(p => p.Master.Total.Heichi.First)
            .ThenBy(p => p.Master.Code, StringComparer.Ordinal)];
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var name = NameText.ListName(_name.Text);
        // The search text is normalised once here and passed to Hit for every person.
        _rows = _sort.Apply([.. _all.Where(p => Hit(p, name))]);
        _grid.RowCount = _rows.Count + _grid.FixedRows;
        // Selection goes back to the first data row after every filter pass.
        _grid.SelectAt(0, _grid.FixedRows);
        _grid.Invalidate();
        _count.Text = $"{_rows.Count:0} 人";
    }

    private bool Hit(SeisekiProfile<SeisekiMaster> p, string name)
    {
        var s = p.Master;
        if (_status.SelectedIndex == 1 && s.IsDeleted) return false;
        if (_status.SelectedIndex == 2 && !s.IsDeleted) return false;
        if (_kanaRow.SelectedIndex > 0 && KanaRow.Of(NameText.ListKana(s.NameKana)) != _kanaRow.SelectedIndex - 1) return false;
        if (_touzai.SelectedIndex > 0 && s.Touzai.Code != TouzaiCodes[_touzai.SelectedIndex - 1]) return false;
        // The text matches if found in the listed name, in the kana (both sides normalised with
        // ListKana) or in the Ryakusho.
        if (name != "" &&
            !NameText.ListName(s.Name).Contains(name, StringComparison.Ordinal) &&
            !NameText.ListName(NameText.ListKana(s.NameKana)).Contains(NameText.ListKana(name), StringComparison.Ordinal) &&
            !NameText.ListName(s.Ryakusho).Contains(name, StringComparison.Ordinal)) return false;
        if (_checkedOnly.Checked && Checks.Find(_kind, s.Code) == null) return false;
        return true;
    }

    private SeisekiProfile<SeisekiMaster>? RowAt(int row)
    {
        // Header rows give a negative index and return null, as do rows past the end.
        var i = row - _grid.FixedRows;
        return i >= 0 && i < _rows.Count ? _rows[i] : null;
    }

    /// <summary>
    /// セルとその行からチェック印の対象を作る。名前の列は一覧の人、所属調教師の列はその調教師。
    /// </summary>
    private (CheckKind Kind, string Code, string Name)? CheckTargetOf(int col, int row)
    {
        if (!(col >= 0 && col < _layout.Length) || RowAt(row) is not { } p) return null;
        switch (_layout[col])
        {
            case Col.Name:
                return (_kind, p.Master.Code, p.Master.Name);
            case Col.Shozoku:
                // A Kishu with an empty ChokyoshiCode gives no target.
                return p.Master is KishuMaster { ChokyoshiCode: not "" } k
                    ? (CheckKind.Chokyoshi, k.ChokyoshiCode, k.ChokyoshiRyakusho)
                    : null;
        }
        return null;
    }

    /// <summary>
    /// This order fixes the 所属 toolbar items and the index mapping in Hit.
    /// </summary>
    private static readonly string[] TouzaiCodes = ["1", "2", "3", "4"];
}
