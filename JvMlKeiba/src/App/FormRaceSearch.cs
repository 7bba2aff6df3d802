/*
 * Searches races by the conditions entered in the fields and shows every matching result in the
 * same tabbed grids, loading them from a cursor in batches. StartSearch replaces the cursor and
 * clears the rows, then calls LoadMore. LoadMore pulls batches while pumping window messages, so
 * Stop or closing can set _cancel. Scrolling near the end, resizing or switching tabs call
 * LoadIfNearEnd for the next batch, and the count buttons fetch a fixed number. _loading blocks
 * nested loads, which the message pumping would otherwise allow. Export can first read the whole
 * cursor and writes nothing if stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Dto;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// レース検索 — 条件でレースを絞ってすべてのレースの成績を一覧にする。
/// 結果の表はレース成績一覧と同じタブで、下までスクロールすると100件ずつ足して読み込む。
/// </summary>
public sealed class FormRaceSearch : Form
{
    /// <summary>
    /// Distance from the end that triggers the next load; with 100 rows, a last visible row of 94
    /// or more loads more.
    /// </summary>
    private const int LoadAheadRows = 5;
    /// <summary>
    /// Static, so shared by every window of this form.
    /// </summary>
    private static int _lastTab;
    /// <summary>
    /// Batch sizes offered as buttons after the 続き label.
    /// </summary>
    private static readonly int[] MoreCounts = [100, 200, 500];

    private readonly FormMain _main;
    private readonly RaceConditionFields _race = new();
    private readonly RaceResultTabs _table;
    private readonly ToolStripLabel _status = ToolBars.Status();

    private ToolStripButton _search = null!, _stop = null!;
    private SavedConditionMenu _savedMenu = null!;
    private RaceSearchCursor? _cursor;
    /// <summary>
    /// Condition of the last started search; Export describes this one, so edits made after
    /// searching do not change the export header.
    /// </summary>
    private RaceSearchCondition _searched = new();
    private readonly List<ToolStripItem> _moreItems = [];
    /// <summary>
    /// All rows read so far; the table is always handed a new copy made with ToList.
    /// </summary>
    private readonly List<RaceResult> _rows = [];
    /// <summary>
    /// _loading blocks nested loads; _cancel is set by the stop button and by closing, and is read
    /// by the cursor callback.
    /// </summary>
    private bool _loading, _cancel;

    public FormRaceSearch(FormMain main, RaceSearchCondition? initial = null)
    {
        _main = main;
        Text = "レース検索";
        AppIcon.Apply(this);

        _table = new RaceResultTabs(main, withDate: true, columnsKey: "race_search");
        var tables = _table.Tabs;
        if (_lastTab < tables.TabCount) tables.SelectedIndex = _lastTab;
        tables.SelectedIndexChanged += (_, _) =>
        {
            _lastTab = tables.SelectedIndex;
            // Each tab has its own grid, so a newly shown grid may also need more rows.
            LoadIfNearEnd();
        };
        foreach (var grid in _table.Grids)
        {
            grid.Scrolled += LoadIfNearEnd;
            grid.Resize += (_, _) => LoadIfNearEnd();
        }

        Controls.Add(tables);
        Controls.Add(BuildConditionPanel());
        Controls.Add(BuildToolBar());
        _main.Services.Ketto.KeitoColorsChanged += _table.Repaint;
        // Only fills the fields; the search itself starts in OnLoad.
        if (initial is not null) SetCondition(initial);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _main.FitChild(this, _table.FirstGrid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth
            + (Width - ClientSize.Width) + 12, int.MaxValue, true);
        ActiveControl = _race.FirstInput;
        // Runs a search at once when the fields hold any condition, such as one passed in as
        // initial.
        if (GetCondition().HasAny)
            StartSearch();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Makes a running LoadMore's callback report cancellation so the loop stops.
        _cancel = true;
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.Ketto.KeitoColorsChanged -= _table.Repaint;
        base.OnFormClosed(e);
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Enter starts a search only when focus is outside the result tabs, so Enter keeps its
        // normal behaviour inside the grids.
        if (keyData == Keys.Enter && !_table.Tabs.ContainsFocus)
        {
            StartSearch();
            return true;
        }
        return base.ProcessDialogKey(keyData);
    }

    private ToolStrip BuildToolBar()
    {
        var strip = ToolBars.Create(this);
        var icon = ToolBars.IconSize(strip);
        _search = ToolBars.Button("検索", ToolIcons.Search(icon), "この条件で検索します（Enter）", StartSearch);
        _stop = ToolBars.Button("中止", ToolIcons.Stop(icon), "読み込みを中止します", () => _cancel = true);
        _stop.Enabled = false;
        strip.Items.AddRange([
            _search,
            ToolBars.Button("クリア", ToolIcons.Clear(icon), "検索条件をクリアします", () => { SetCondition(new RaceSearchCondition()); _savedMenu.LoadedName = ""; }),
            (_savedMenu = SavedConditions(strip)).Button,
            ToolBars.Button("集計", ToolIcons.Stats(icon), "この条件のレースの出走馬を、戦歴の集計の画面で切り口（枠番・脚質・人気・父系統など）ごとに集計します", OpenSummary),
            new ToolStripSeparator(), _stop, _status,
        ]);
        _moreItems.Add(new ToolStripLabel("続き"));
        foreach (var count in MoreCounts)
            _moreItems.Add(ToolBars.Button(count.ToString(CultureInfo.InvariantCulture), null, $"続きを {count} 件読み込みます", () => LoadMore(count: count)));
        strip.Items.AddRange(ToolBars.AfterStatus(_moreItems));
        ShowMoreButtons();
        strip.Items.Add(ToolBars.ColumnsButton(strip, "選択中のタブの表に表示する列を選択します", () => _table.ChooseVisible(this)));
        // Passes the export menu a check of whether unread results remain.
        strip.Items.Add(ToolBars.SearchExportMenu(strip, () => _cursor is { HasMore: true }, (excel, all) => Export(excel, all), "全タブ（タブごとに1シート）", "表示中のタブ"));
        return strip;
    }

    private Control BuildConditionPanel() => new FlowLayoutPanel
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        WrapContents = false,
        Padding = new Padding(6, 4, 6, 4),
        Controls = { _race.Wide },
    };

    private SavedConditionMenu SavedConditions(ToolStrip bar) => new(this, bar, "race",
        () =>
        {
            var condition = GetCondition();
            // An empty condition produces nothing to save.
            if (!condition.HasAny) return null;
            var saved = new SavedSearchCondition();
            saved.SetCondition(condition);
            return saved;
        },
        saved =>
        {
            SetCondition(saved.GetCondition<RaceSearchCondition>());
            // Choosing a saved condition also runs the search.
            StartSearch();
        },
        saved => string.Join("・", saved.GetCondition<RaceSearchCondition>().DescribeItems()),
        saved =>
        {
            var condition = saved.GetCondition<RaceSearchCondition>();
            return SavedConditionMenu.PeriodText(condition.Period, condition.RaceDateFrom, condition.RaceDateTo);
        },
        text => _status.Text = text);

    private RaceSearchCondition GetCondition() => _race.Get();

    private void SetCondition(RaceSearchCondition condition) => _race.Set(condition);

    private void OpenSummary()
    {
        var condition = GetCondition();
        if (!condition.HasAny)
        {
            _main.SetStatus("検索条件を入力してください");
            return;
        }
        _main.ShowRaceUmaSummary(condition.ToRaceUmaCondition());
    }

    // ── 検索・読み込み ────────────────────────────────────────────────────────

    private void StartSearch()
    {
        // Ignored while loading; the search button is also disabled then.
        if (_loading) return;
        var condition = GetCondition();
        if (!condition.HasAny)
        {
            _status.Text = "検索条件を入力してください";
            return;
        }
        // The new cursor replaces the old one and the old rows are dropped.
        _cursor = _main.Services.RaceSearch.Search(condition);
        _searched = condition;
        _rows.Clear();
        // Shows an empty table before the first batch arrives.
        _table.Rows = _rows.ToList();
        _table.SelectFirstRow();
        LoadMore();
    }

    /// <summary>表示中の表の最後の行が近づいたら続きを読み込む。</summary>
    private void LoadIfNearEnd()
    {
        if (_loading || _cursor is not { HasMore: true }) return;
        var grid = _table.ActiveGrid;
        // Triggers when the last visible row reaches LoadAheadRows from the end.
        if (grid.LastVisibleRow >= grid.RowCount - 1 - LoadAheadRows)
            LoadMore();
    }

    private void ShowMoreButtons()
    {
        // The count buttons are hidden while loading or once the cursor has no more rows.
        var visible = !_loading && _cursor is { HasMore: true };
        foreach (var item in _moreItems)
            item.Visible = visible;
    }

    /// <summary>count 件（省略時は100件）読み込む。all なら中止されるまで最後まで、省略時は表が埋まるまで続ける。</summary>
    private void LoadMore(bool all = false, int? count = null)
    {
        // Re-entry guard: DoEvents below can deliver scroll, resize or click events, which would
        // otherwise start a nested load.
        if (_loading || _cursor is null) return;
        _loading = true;
        _cancel = false;
        _stop.Enabled = true;
        _search.Enabled = false;
        _table.Tabs.UseWaitCursor = true;
        try
        {
            do
            {
                // Reads count rows per call, or 100 when no count is given.
                _cursor.Next(count ?? 100,
                    () =>
                    {
                        // Pumping messages keeps the window responsive and lets Stop or closing
                        // set _cancel; the callback returns true once cancelled or disposed.
                        Application.DoEvents();
                        return _cancel || IsDisposed;
                    },
                    date => _status.Text = $"{_rows.Count:0} 件  読み込んでいます… {RaceHistoryColumns.FormatDate(date)}",
                    rows =>
                    {
                        // The form may have been closed during DoEvents.
                        if (IsDisposed) return;
                        _rows.AddRange(rows);
                        _table.Rows = _rows.ToList();
                        _table.ActiveGrid.Update();
                    });
                // The finally block still runs and clears _loading.
                if (IsDisposed) return;
            } while (count is null && !_cancel && _cursor.HasMore
                     && (all || _table.ActiveGrid.LastVisibleRow >= _table.ActiveGrid.RowCount - 1));
        }
        finally
        {
            _loading = false;
            // Once disposed, the controls are not touched.
            if (!IsDisposed)
            {
                _stop.Enabled = false;
                _search.Enabled = true;
                _table.Tabs.UseWaitCursor = false;
                _status.Text = _cursor.HasMore
                    ? $"{_rows.Count:0} 件（続きあり。下までスクロールするか、右の件数をクリックすると読み込みます）"
                    : $"{_rows.Count:0} 件";
                ShowMoreButtons();
            }
        }
    }

    // ── 出力 ──────────────────────────────────────────────────────────────────

    private void Export(bool excel, bool all)
    {
        if (_loading)
        {
            _status.Text = "読み込みが終わってから出力してください";
            return;
        }
        // Stops when no search has run, or when there are no rows and nothing more would be
        // loaded.
        if (_cursor is null || (_rows.Count == 0 && (!all || !_cursor.HasMore)))
        {
            _status.Text = "出力する行がありません（検索してください）";
            return;
        }
        // すべて読み込む（途中で止められる。止めたら出力しない）。
        if (all && _cursor.HasMore)
        {
            LoadMore(all: true);
            if (IsDisposed) return;
            // A stopped load leaves HasMore true, so nothing is written.
            if (_cursor.HasMore)
            {
                _status.Text = $"{_rows.Count:0} 件（中止したので出力していません）";
                return;
            }
        }

        var condition = new List<string> { "レース検索" };
        condition.AddRange(_searched.DescribeItems());
        // The count text also records whether unread rows remain.
        condition.Add(ToolBars.ExportCountText(_rows.Count, _cursor.HasMore));
        var baseName = $"レース検索_{DateTime.Now:yyyyMMdd_HHmm}";
        // Excel gets all tabs; CSV asks for the current tab only and uses tables[0].
        var tables = _table.ToTables(!excel);
        var file = excel
            ? ExcelSave.Run(this, "レース検索の結果を保存", baseName + ".xlsx",
                path => JvMlKeiba.Services.TableExport.SaveExcel(path, condition, tables))
            : OutputFileSave.Run(this, "レース検索の結果を保存", "CSV (*.csv)|*.csv", "Excel",
                FileNames.Safe($"{baseName}_{tables[0].Name}") + ".csv",
                path => JvMlKeiba.Services.TableExport.SaveCsv(path, condition, tables[0]));
        // A null result leaves the status untouched.
        if (file is not null) _main.SetStatus(file + " に保存しました");
    }
}
