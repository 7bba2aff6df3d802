/*
 * Lists the workouts of one training day in a grid, with filters for place, course, oikiri and
 * upcoming entries. Reload runs on load, on a date-bar change and on every data-store change; it
 * rebuilds the rows for the date and reapplies the filter. The filter controls call only
 * ApplyFilter, and Export saves the grid together with a list of the active conditions.
 */
using JvMlKeiba.Dto;
using JvMlKeiba.Domain.Chokyo;
namespace JvMlKeiba.App;

/// <summary>その日に美浦・栗東でついた調教の一覧。</summary>
public sealed class FormChokyoList : Form
{
    readonly FormMain _main;
    readonly RaceDateBar _dateBar;
    readonly ChokyoListGrid _list;
    /// <summary>
    /// Index 0 means all places; ApplyFilter maps 1 and 2 to TcKubun codes.
    /// </summary>
    readonly System.Windows.Forms.ToolStripComboBox _tc = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
    readonly System.Windows.Forms.ToolStripComboBox _course = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
    readonly System.Windows.Forms.ToolStripButton _oikiriOnly = new("追い切りのみ") { CheckOnClick = true, Checked = true, DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText, ToolTipText = "4F が 60 秒未満の調教のみ表示します" };
    readonly System.Windows.Forms.ToolStripButton _entryOnly = new("出走予定の馬のみ") { CheckOnClick = true, DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText, ToolTipText = "調教日の翌日から 14 日以内に中央のレースに出走する馬のみ表示します" };

    public FormChokyoList(FormMain main, string chokyoDate)
    {
        _main = main;
        Text = "調教一覧";
        AppIcon.Apply(this);

        _list = new ChokyoListGrid(main, this, ChokyoListColumns.Day,
            "chokyo_list_day",
            [ChokyoListCol.Time, ChokyoListCol.Place, ChokyoListCol.UmaName], ChokyoListCol.Hensachi4);
        _tc.Items.AddRange(["すべて", "美浦", "栗東"]);
        _tc.SelectedIndex = 0;
        _course.Items.AddRange(["すべて", "坂路", "ウッド"]);
        _course.SelectedIndex = 0;
        _tc.SelectedIndexChanged += (_, _) => ApplyFilter();
        _course.SelectedIndexChanged += (_, _) => ApplyFilter();
        _oikiriOnly.CheckedChanged += (_, _) => ApplyFilter();
        _entryOnly.CheckedChanged += (_, _) => ApplyFilter();

        // The date bar asks the service for the previous or next date that has workouts.
        _dateBar = new RaceDateBar(main, chokyoDate, (d, forward) => _main.Services.ChokyoList.GetNeighborChokyoDate(d, forward), "調教日");
        _dateBar.DateChanged += Reload;
        _dateBar.AddItems([
            ToolBars.Label("場所"), _tc,
            ToolBars.Label("コース"), _course,
            new System.Windows.Forms.ToolStripSeparator(), _oikiriOnly, _entryOnly]);
        _dateBar.Items.Add(ToolBars.ColumnsButton(_dateBar, "表に表示する列を選択します", () =>
            _list.ChooseVisibleColumns("時刻・場所・馬名は常に表示します。", "調教一覧")));
        _dateBar.AddExport("表示している一覧をファイルに保存します", ("Excel", true, () => Export(true)), ("CSV", false, () => Export(false)));

        Controls.Add(_list.Grid);
        Controls.Add(_dateBar);
        // Every store change rebuilds the list; the handler is removed in OnFormClosed.
        _main.Services.DataStore.Changed += Reload;
    }

    string ChokyoDate => _dateBar.RaceDate;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Reload();
        // Width is the grid width plus a vertical scrollbar, the window border (Width −
        // ClientSize.Width) and 4 px.
        _main.FitChild(this, _list.Grid.GetGridWidth()
            + System.Windows.Forms.SystemInformation.VerticalScrollBarWidth
            + (Width - ClientSize.Width) + 4);
        ActiveControl = _list.Grid;
    }

    protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= Reload;
        base.OnFormClosed(e);
    }

    void Reload()
    {
        UseWaitCursor = true;
        try
        {
            Text = WindowTitle.Of("調教一覧", RaceHistoryColumns.FormatDate(ChokyoDate));
            _list.SetItems(_main.Services.ChokyoList.BuildByDate(ChokyoDate));
            ApplyFilter();
        }
        finally { UseWaitCursor = false; }
    }

    void ApplyFilter()
    {
        // Index 1 maps to code "0" and index 2 to "1"; null means no place filter.
        string? tc = _tc.SelectedIndex switch { 1 => "0", 2 => "1", _ => null };
        var course = _course.SelectedIndex switch { 1 => (ChokyoCourse?)ChokyoCourse.Hanro, 2 => ChokyoCourse.Wood, _ => null };
        _list.SetFilter(i =>
            (tc == null || i.TcKubun.Code == tc)
            && (course == null || i.Course == course)
            && (!_oikiriOnly.Checked || i.IsOikiri)
            && (!_entryOnly.Checked || i.NextRace != null));

        // Tells apart an empty database, a day with no workouts, and a day whose workouts are all
        // filtered out.
        _list.Grid.EmptyText = _list.All.Count == 0
            ? (_main.Services.DataVolume.IsEmpty() ? "データがありません。[データ] - [セットアップ] でJRA-VANデータを取得してください" : "この日の調教はありません")
            : "条件に一致する調教はありません";
        // Rows counts the filtered rows, while All counts the whole day.
        _dateBar.SetStatus(_list.All.Count == 0 ? "この日の調教はありません" : $"{_list.Rows.Count:0} 本（この日の調教 {_list.All.Count:0} 本）");
    }

    void Export(bool excel)
    {
        // Conditions use the combo and button texts as shown, so the export records the active
        // filters.
        List<string> cond = ["調教一覧", RaceHistoryColumns.FormatDate(ChokyoDate), "場所: " + _tc.Text, "コース: " + _course.Text];
        if (_oikiriOnly.Checked) cond.Add(_oikiriOnly.Text);
        if (_entryOnly.Checked) cond.Add(_entryOnly.Text);
        GridExport.Save(this, _main, excel, "調教一覧", cond, "調教一覧_" + ChokyoDate,
            ("調教一覧", _list.Grid));
    }
}
