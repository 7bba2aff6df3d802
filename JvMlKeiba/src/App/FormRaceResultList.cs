/*
 * Shows the race results of one meeting (a date plus a place code) in tabbed grids, with a toolbar
 * to step to the neighbouring meeting, switch to another place on the same date, open the race
 * list or meeting analysis, choose columns and export. The constructor builds the toolbar and
 * tables and subscribes to data-store and lineage-colour events, which OnFormClosed removes again.
 * Reload is the single refresh path: from the current RaceDate and PlaceCode it rebuilds the rows,
 * title, history entry, neighbour targets and place buttons, and OnLoad, data changes and MoveTo
 * all go through it. The static _lastTab is shared by every window of this form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>レース成績一覧 — 1開催（日付・競馬場）のレースの成績をタブの表で見る。</summary>
public sealed class FormRaceResultList : Form
{
    /// <summary>
    /// Static, so a newly opened window starts on the tab last picked in any window of this form.
    /// </summary>
    private static int _lastTab;
    private readonly FormMain _main;
    private readonly ToolStrip _tool;

    public string RaceDate { get; private set; }
    public string PlaceCode { get; private set; }

    private readonly ToolStripLabel _title = new() { Font = new(SystemFonts.MessageBoxFont!, System.Drawing.FontStyle.Bold) };
    private readonly ToolStripSeparator _placeSeparator = new();
    private readonly List<ToolStripButton> _placeButtons = [];
    private readonly RaceResultTabs _table;
    private readonly ToolStripButton _prev, _next;
    /// <summary>
    /// Targets of the previous and next buttons, recomputed on each Reload; null disables the
    /// matching button and makes MoveTo do nothing.
    /// </summary>
    private (string date, string place)? _prevKaisai, _nextKaisai;
    /// <summary>
    /// Passed by reference to ScreenHistory.Record on every Reload; null until the first one.
    /// </summary>
    private string? _historyKey;

    public FormRaceResultList(FormMain main, string raceDate, string placeCode)
    {
        _tool = ToolBars.Create(this);
        _main = main;
        RaceDate = raceDate;
        PlaceCode = placeCode;
        AppIcon.Apply(this);
        Text = "レース成績一覧";

        var raceList = new ToolStripButton("レース一覧") { ToolTipText = "この日のレース一覧（すべての競馬場）を開きます" };
        var icon = ToolBars.IconSize(_tool);
        raceList.Image = ToolIcons.RaceList(icon);
        // The lambdas read RaceDate and PlaceCode when clicked, so after MoveTo they act on the
        // meeting now shown.
        raceList.Click += (_, _) => _main.ShowRaceList(RaceDate);
        _prev = new ToolStripButton("前の開催", ToolIcons.Prev(icon)) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = "前の開催（同じ日のほかの競馬場 → 前の開催日）" };
        _next = new ToolStripButton("次の開催", ToolIcons.Next(icon)) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = "次の開催（同じ日のほかの競馬場 → 次の開催日）" };
        _prev.Click += (_, _) => MoveTo(_prevKaisai);
        _next.Click += (_, _) => MoveTo(_nextKaisai);
        var kaisaiButton = new ToolStripButton("開催分析", ToolIcons.KaisaiAnalysis(icon)) { ToolTipText = "この競馬場の当日・今開催の傾向（枠・脚質・位置取り、勝っている騎手・種牡馬）を開きます" };
        kaisaiButton.Click += (_, _) => _main.ShowKaisaiAnalysis(RaceDate, PlaceCode, false);

        // The lambda uses _table, which is only assigned further down; this works because it runs
        // on a click, after construction.
        var columns = ToolBars.ColumnsButton(_tool, "選択中のタブの表に表示する列を選択します", () => _table.ChooseVisible(this));
        var export = ToolBars.ExportMenu(_tool, "レース成績一覧をファイルに保存します",
            ("Excel（全タブ）", true, () => Export(excel: true, all: true)),
            ("Excel（このタブ）", true, () => Export(excel: true, all: false)),
            ("CSV（このタブ）", false, () => Export(excel: false, all: false)));

        // _title sits between the two arrows, and UpdatePlaceButtons inserts place buttons right
        // after _placeSeparator, so the separator must stay in this collection.
        _tool.Items.AddRange([_prev, _title, _next, _placeSeparator, new ToolStripSeparator(), raceList, kaisaiButton, columns, export]);

        _table = new RaceResultTabs(main, withDate: false, columnsKey: "race_result_list");
        var tables = _table.Tabs;
        // The saved index is restored only when this table has that many tabs.
        if (_lastTab < tables.TabCount) tables.SelectedIndex = _lastTab;
        tables.SelectedIndexChanged += (_, _) =>
        {
            _lastTab = tables.SelectedIndex;
            ActiveControl = _table.ActiveGrid;
        };

        Controls.Add(tables);
        Controls.Add(_tool);

        // These events belong to shared services, so both handlers are removed in OnFormClosed;
        // otherwise the services would keep calling into a closed form.
        _main.Services.DataStore.Changed += OnDataChanged;
        _main.Services.Ketto.KeitoColorsChanged += _table.Repaint;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Reload runs before sizing so the title and rows are in place.
        Reload();
        // 列がすべて見える幅と、12行が見える高さにする。
        var grid = _table.FirstGrid;
        // Example: grid width 900 + scroll bar 17 + frame 16 + margin 12 gives 945.
        var width = grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth
            + (Width - ClientSize.Width) + 12;
        // The row term leaves room for 12 data rows, the fixed rows and one spare row; with
        // RowHeight 20 and one fixed row that is 20 × 14 = 280.
        var height = _tool.Height + _table.Tabs.ItemSize.Height
            + grid.RowHeight * (12 + grid.FixedRows + 1) + SystemInformation.HorizontalScrollBarHeight
            + (Height - ClientSize.Height) + 12;
        _main.FitChild(this, width, height, true);
        ActiveControl = _table.ActiveGrid;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        _main.Services.Ketto.KeitoColorsChanged -= _table.Repaint;
        base.OnFormClosed(e);
    }

    private void OnDataChanged()
    {
        // Only a change flagged as OtherChanged reloads; other kinds of change leave the table as
        // it is.
        if (_main.Services.DataStore.LastChange.OtherChanged)
            Reload();
    }

    private string ExportFileName =>
        FileNames.Safe($"レース成績一覧_{RaceDate}_{new JvMlKeiba.Domain.Place(PlaceCode).ToS()}");

    /// <summary>excel=全タブ（またはこのタブ）を1ブックにして1ファイルに。csv=現在のタブを1ファイルに。</summary>
    private void Export(bool excel, bool all)
    {
        var condition = new List<string> { "レース成績一覧", $"{RaceHistoryColumns.FormatDate(RaceDate)} {new JvMlKeiba.Domain.Place(PlaceCode).ToS()}" };
        // ToTables gets true when only the current tab is wanted, which includes the CSV case, so
        // tables[0] is that tab.
        var tables = _table.ToTables(!all);
        // A single-tab export adds the tab name to the file name.
        var name = all ? ExportFileName : FileNames.Safe($"{ExportFileName}_{tables[0].Name}");
        var file = excel
            ? ExcelSave.Run(this, "レース成績一覧を保存", name + ".xlsx",
                path => JvMlKeiba.Services.TableExport.SaveExcel(path, condition, tables))
            : OutputFileSave.Run(this, "レース成績一覧を保存", "CSV (*.csv)|*.csv", "Excel",
                name + ".csv", path => JvMlKeiba.Services.TableExport.SaveCsv(path, condition, tables[0]));
        // A null result leaves the status untouched.
        if (file is not null) _main.SetStatus(file + " に保存しました");
    }

    /// <summary>ツールバーの前後の開催へ移る。</summary>
    private void MoveTo((string date, string place)? kaisai)
    {
        // A null target does nothing.
        if (kaisai is not { } k) return;
        RaceDate = k.date;
        PlaceCode = k.place;
        Reload();
        _table.SelectFirstRow();
    }

    /// <summary>この日のほかの競馬場へのボタン。区切りの右に並べ、現在の競馬場は出さない。</summary>
    private void UpdatePlaceButtons()
    {
        // The old place buttons are removed and disposed first, so repeated reloads do not pile
        // them up.
        foreach (var button in _placeButtons)
        {
            _tool.Items.Remove(button);
            button.Dispose();
        }
        _placeButtons.Clear();

        var index = _tool.Items.IndexOf(_placeSeparator) + 1;
        foreach (var code in _main.Services.KaisaiList.GetPlaceCodes(RaceDate))
        {
            if (code == PlaceCode) continue;
            // Copies the date at build time, so a click moves to this date even after RaceDate
            // changes.
            var date = RaceDate;
            var button = new ToolStripButton(new JvMlKeiba.Domain.Place(code).ToS())
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                ToolTipText = $"同じ日の{new JvMlKeiba.Domain.Place(code).ToS()}のレース成績一覧に替えます",
            };
            button.Click += (_, _) => MoveTo((date, code));
            _tool.Items.Insert(index++, button);
            _placeButtons.Add(button);
        }
        // The separator is hidden when the date has no other place.
        _placeSeparator.Visible = _placeButtons.Count > 0;
    }

    private void Reload()
    {
        var rows = _main.Services.KaisaiList.BuildRaceResults(RaceDate, PlaceCode);
        // Takes the meeting name from the first row's race code; with no rows it falls back to the
        // place name.
        var kaisaiName = rows.Count > 0 ? rows[0].Race.RaceCode.ToKaisai() : new JvMlKeiba.Domain.Place(PlaceCode).ToS();
        var info = $"{RaceHistoryColumns.FormatDate(RaceDate)}（{JvMlKeiba.Domain.Youbi.Of(RaceDate)}） {kaisaiName}";
        _title.Text = info;
        Text = WindowTitle.Of("", info);
        ScreenHistory.Record(ref _historyKey, "race_result_list", $"{RaceDate},{PlaceCode}", Text);
        _prevKaisai = _main.Services.KaisaiList.GetNeighborKaisai(RaceDate, PlaceCode, false);
        _nextKaisai = _main.Services.KaisaiList.GetNeighborKaisai(RaceDate, PlaceCode, true);
        _prev.Enabled = _prevKaisai is not null;
        _next.Enabled = _nextKaisai is not null;
        UpdatePlaceButtons();
        // The rows are assigned last, after the title and toolbar are updated.
        _table.Rows = rows;
    }
}
