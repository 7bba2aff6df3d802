/*
 * Lists the training sessions of one trainer's horses from a period before today up to today and
 * narrows them with course, hard-workout and upcoming-race filters. Changing the period or a
 * data-store change calls Reload, which queries the service again for the new date range. Course
 * and the two toggle buttons only call ApplyFilter, which re-filters the loaded items in memory
 * and updates the counts. The trainer name used in the title and export is resolved in OnLoad,
 * before the first Reload.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>
/// 調教師の調教一覧。選んだ調教師の管理馬の直近の調教を、期間・コース・追い切り・出走予定で絞り込んで表示する。
/// </summary>
public sealed class FormChokyoshiChokyoList : Form
{
    /// <summary>
    /// Index into Periods; 1 selects ("4週", 28), so the default range is today minus 28 days up to
    /// today.
    /// </summary>
    private const int DefaultPeriod = 1;     // 4週
    private static readonly (string Label, int Days)[] Periods =
        [("2週", 14), ("4週", 28), ("3か月", 91), ("6か月", 180), ("1年", 365)];
    public string ChokyoshiCode { get; }
    private readonly FormMain _main;
    private readonly ChokyoListGrid _list;
    private readonly ToolStripComboBox _period = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        ToolTipText = "今日から遡る期間",
    };
    private readonly ToolStripComboBox _course = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Starts checked, so the first view shows only the workouts that count as 追い切り.
    /// </summary>
    private readonly ToolStripButton _oikiriOnly = new("追い切りのみ")
    {
        CheckOnClick = true,
        Checked = true,
        DisplayStyle = ToolStripItemDisplayStyle.Text,
        ToolTipText = "4F が 60 秒未満の調教のみ表示します",
    };
    private readonly ToolStripButton _entryOnly = new("出走予定の馬のみ")
    {
        CheckOnClick = true,
        DisplayStyle = ToolStripItemDisplayStyle.Text,
        ToolTipText = "調教日の翌日から 14 日以内に中央のレースに出走する馬のみ表示します",
    };
    private readonly ToolStripLabel _status = ToolBars.Status();
    private string _name;

    public FormChokyoshiChokyoList(FormMain main, string chokyoshiCode)
    {
        _main = main;
        ChokyoshiCode = chokyoshiCode;
        Text = "調教一覧";
        AppIcon.Apply(this);

        // Training date, time and horse name are always shown, as the column chooser's message
        // states.
        _list = new ChokyoListGrid(main, this, ChokyoListColumns.Chokyoshi, "chokyo_list_chokyoshi",
            [ChokyoListCol.Date, ChokyoListCol.Time, ChokyoListCol.UmaName], ChokyoListCol.Date);

        _period.Items.AddRange(Periods
            .Select(p => (object)p.Label)
            .ToArray());
        _period.SelectedIndex = DefaultPeriod;
        _course.Items.AddRange(["すべて", "坂路", "ウッド"]);
        _course.SelectedIndex = 0;

        // Only the period needs a new query; the other filters work on rows already loaded.
        _period.SelectedIndexChanged += (_, _) => Reload();
        _course.SelectedIndexChanged += (_, _) => ApplyFilter();
        _oikiriOnly.CheckedChanged += (_, _) => ApplyFilter();
        _entryOnly.CheckedChanged += (_, _) => ApplyFilter();

        var tool = ToolBars.Create(this);
        tool.Items.AddRange(
        [
            ToolBars.Label("期間"), _period,
            ToolBars.Label("コース"), _course,
            new ToolStripSeparator(), _oikiriOnly, _entryOnly, _status,
        ]);
        tool.Items.Add(ToolBars.ColumnsButton(tool, "表に表示する列を選択します", () =>
            _list.ChooseVisibleColumns("調教日・時刻・馬名は常に表示します。", "調教師の調教一覧")));
        tool.Items.Add(ToolBars.ExportMenu(tool, "表示している一覧をファイルに保存します",
        [
            ("Excel", true, () => Export(true)),
            ("CSV", false, () => Export(false)),
        ]));

        Controls.Add(_list.Grid);
        Controls.Add(tool);
        // Unsubscribed in OnFormClosed so the shared data store stops calling Reload on a closed
        // window.
        _main.Services.DataStore.Changed += Reload;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var master = _main.Services.SeisekiMaster.BuildChokyoshi(ChokyoshiCode)?.Master;
        // Reload puts _name in the window title, so _name has to be resolved before Reload is
        // called.
        _name = master != null ? NameText.ListName(master.Name) : ChokyoshiCode;
        Reload();
        var extra = Width - ClientSize.Width;
        // The width is measured after Reload, from the grid's columns plus room for a vertical
        // scroll bar and the window border.
        _main.FitChild(this, _list.Grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + extra + 4,
            int.MaxValue);
        ActiveControl = _list.Grid;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= Reload;
        base.OnFormClosed(e);
    }

    private string ToDate => Date8.ToDate8(DateTime.Today);

    private string FromDate
    {
        get
        {
            // Math.Max guards against SelectedIndex being -1 when nothing is selected, which falls
            // back to the first period.
            var days = Periods[Math.Max(0, _period.SelectedIndex)].Days;
            return Date8.ToDate8(DateTime.Today.AddDays(-days));
        }
    }

    private void Reload()
    {
        UseWaitCursor = true;
        try
        {
            Text = WindowTitle.Of("", _name);
            var items = _main.Services.ChokyoList.BuildByChokyoshi(ChokyoshiCode, FromDate, ToDate);
            _list.SetItems(items);
            ApplyFilter();
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void ApplyFilter()
    {
        // Index 0 (すべて) maps to null, which lets any course through the filter below.
        var course = _course.SelectedIndex switch
        {
            1 => (ChokyoCourse?)ChokyoCourse.Hanro,
            2 => ChokyoCourse.Wood,
            _ => null,
        };
        // A row must pass every active filter; an unchecked toggle lets all rows through.
        _list.SetFilter(i =>
            (course == null || i.Course == course)
            && (!_oikiriOnly.Checked || i.IsOikiri)
            && (!_entryOnly.Checked || i.NextRace != null));
        // Counts distinct horses among the visible rows, so 5 visible sessions by 3 horses out of
        // 12 loaded show "5 本・3 頭（この期間の調教 12 本）".
        var horses = _list.Rows.Select(i => i.UmaCode).Distinct().Count();
        // The empty message depends on the loaded total, not on the filtered rows.
        _status.Text = _list.All.Count == 0
            ? "この期間の管理馬の調教はありません"
            : $"{_list.Rows.Count:0} 本・{horses:0} 頭（この期間の調教 {_list.All.Count:0} 本）";
    }

    private void Export(bool excel)
    {
        // The header records the period, the course and each active toggle, so the saved file
        // describes the filter that produced it.
        var condition = new List<string>
        {
            "調教師の調教一覧",
            _name,
            $"期間: {RaceHistoryColumns.FormatDate(FromDate)}〜{RaceHistoryColumns.FormatDate(ToDate)}",
            "コース: " + _course.Text,
        };
        if (_oikiriOnly.Checked) condition.Add(_oikiriOnly.Text);
        if (_entryOnly.Checked) condition.Add(_entryOnly.Text);
        GridExport.Save(this, _main, excel,
            "調教一覧", condition,
            $"調教師の調教一覧_{_name}_{FromDate}-{ToDate}",
            ("調教一覧", _list.Grid));
    }
}
