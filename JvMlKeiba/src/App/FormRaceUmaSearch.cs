/*
 * Searches race entries one horse-run at a time and shows the matches in a results grid, plus one
 * tab per comment kind that lists the same rows. GetCondition reads the input fields into a
 * condition, and StartSearch passes it to the search service, which returns a cursor. LoadMore
 * pulls batches from that cursor; each batch goes through AddRows into _loaded, is sorted into
 * _rows, and RowsChanged rebuilds every grid from there. Scrolling or resizing near the end reads
 * more, while sorting and the full export read to the end first. The _loading and _cancel flags
 * are shared by all of these paths: the stop button, closing the window and disposal end a load,
 * and most entry points return early while one is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>馬単位の検索条件で出走を横断して探し、該当した出走を表で開く画面。</summary>
public sealed class FormRaceUmaSearch : Form
{
    /// <summary>列の出し分けの保存先キー。</summary>
    internal const string ColumnsKey = "race_uma_search";
    /// <summary>末尾からこの行数以内が見えたら続きを読む。</summary>
    private const int LoadAheadRows = 5;

    /// <summary>「続き」で読み込む件数の選択肢。</summary>
    private static readonly int[] MoreCounts = { 100, 200, 500 };

    /// <summary>
    /// Owner form that supplies services and opens the other screens; its UmaMarkChanged event is
    /// subscribed in the constructor and released in OnFormClosed.
    /// </summary>
    private readonly FormMain _main;
    /// <summary>
    /// FixedRows = 1 makes grid row 0 the header, so data index i is grid row i + 1; that is why
    /// handlers below subtract 1 from the row.
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    private readonly PageTabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// ColumnLayout and Columns are parallel arrays rebuilt together by ApplyColumns, so a grid
    /// column index e.Col addresses both the column kind and its drawing settings.
    /// </summary>
    private RaceHistoryCol[] ColumnLayout = null!;
    private GridColumn[] Columns = null!;
    /// <summary>
    /// Entry k belongs to tab page k + 1, because page 0 is the results tab; ChooseVisibleColumns
    /// and ActiveGrid depend on this order.
    /// </summary>
    private readonly List<RaceRowsTab> _commentTabs = [];
    private ToolStripButton _search = null!;
    private ToolStripButton _stop = null!;
    private readonly ToolStripLabel _status = ToolBars.Status();
    /// <summary>
    /// Holds the "続き" label and one button per MoreCounts entry; ShowMoreButtons shows them only
    /// while idle with rows still unread.
    /// </summary>
    private readonly List<ToolStripItem> _moreItems = [];
    private ConditionGroupBox _umaGroup = null!, _runGroup = null!, _moreGroup = null!;
    private SavedConditionMenu _savedMenu = null!;
    private readonly Label _summaryFilter = new()
    {
        AutoSize = true, Margin = new Padding(8, 7, 2, 0), UseMnemonic = false,
        ForeColor = IndexColor.Emphasis, Visible = false
    };
    //集計から開いたときの切り口。2つ目は縦横集計の横軸
    private string _summaryKeyName = "", _summaryLabel = "", _summaryKeyName2 = "", _summaryLabel2 = "";
    //集計から開いたときのトラックコードの絞り
    private HashSet<string> _trackCodes = [];

    /// <summary>
    /// Race-level inputs kept in their own group box; GetCondition copies them onto the condition
    /// last, and SetCondition fills them first.
    /// </summary>
    private readonly RaceConditionFields _race = new();
    private readonly TextBox _umaName = ConditionText.Full(9), _fName = ConditionText.Full(9), _kishuName = ConditionText.Full(9), _chokyoshiName = ConditionText.Full(9);
    /// <summary>
    /// Each sex checkbox is paired with its code ("1", "2", "3"), filled in BuildConditionPanel and
    /// read through RaceConditionFields.Checked.
    /// </summary>
    private readonly List<(CheckBox Box, string Code)> _sex = [];
    private readonly TextBox _chakujunFrom = NewText(2), _chakujunTo = NewText(2), _ninkiFrom = NewText(2), _ninkiTo = NewText(2),
        _wakubanFrom = NewText(1), _wakubanTo = NewText(1), _umabanFrom = NewText(2), _umabanTo = NewText(2),
        _riFrom = NewText(4), _riTo = NewText(4), _intervalFrom = NewText(3), _intervalTo = NewText(3);
    private readonly CheckBox _tanshuku = NewCheck("短縮ショッカー"), _tenkyu = NewCheck("転厩初戦"),
        _joukenUp = NewCheck("昇級"), _joukenDown = NewCheck("降級"), _joukenSame = NewCheck("同条件");
    private readonly TextBox _mName = ConditionText.Full(9), _mfName = ConditionText.Full(9), _banushiName = ConditionText.Full(9),
        _breederName = ConditionText.Full(9), _umaCode = ConditionText.Half(10), _kishuCode = ConditionText.Half(5),
        _chokyoshiCode = ConditionText.Half(5), _banushiCode = ConditionText.Half(6), _breederCode = ConditionText.Half(6),
        _sireCode = ConditionText.Half(10), _mCode = ConditionText.Half(10), _bmsCode = ConditionText.Half(10);

    /// <summary>いま検索して表に出している、出走の検索条件。再読み込みしない。</summary>
    private RaceUmaSearchCondition _searched = new();
    /// <summary>
    /// _loaded collects every fetched row in arrival order; _rows is what the grids show,
    /// recomputed from _loaded by _sort.Apply after each batch or sort change.
    /// </summary>
    private readonly List<RaceUma> _loaded = [];
    private List<RaceUma> _rows = [];
    private readonly RaceHistorySort _sort = new();

    public FormRaceUmaSearch(FormMain main, RaceUmaSearchCondition? initial = null)
    {
        _main = main;
        Text = "レース馬検索";
        AppIcon.Apply(this);

        // Columns must exist before handlers index ColumnLayout or the grid paints; RowCount 1
        // leaves only the header until a search fills rows.
        ApplyColumns();
        _grid.RowCount = 1;
        _grid.DrawCell += Grid_DrawCell;
        _grid.CellDoubleClicked += (c, r) => Open(c, r);
        // A click outside the laid-out columns passes a null column, so ShowRaceMenu falls through
        // to the plain race menu.
        _grid.CellRightClicked += (c, r, location) => ShowRaceMenu(c < 0 || c >= ColumnLayout.Length ? null : ColumnLayout[c], r - 1, _grid, location);
        _grid.HeaderClicked += (col, row) => { if (col >= 0 && col < ColumnLayout.Length) SortBy(ColumnLayout[col]); };
        _grid.CellNoteToolTip = (col, row) =>
        {
            // The header row and rows beyond the loaded count get no tooltip.
            if (col < 0 || col >= ColumnLayout.Length || row - 1 < 0 || row - 1 >= _rows.Count) return null;
            return Checks.ToolTipOf(ColumnLayout[col], _rows[row - 1]);
        };
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            Open(_grid.CurrentCol, _grid.CurrentRow);
            e.Handled = true;
        };
        //見えている末尾に近づいたら続きを読む（戦績の表と同じ仕掛け）
        _grid.Scrolled += LoadIfNearEnd;
        // Enlarging the grid can expose empty space below the last row, so resizing checks for
        // more to read as well.
        _grid.Resize += (s, e) => LoadIfNearEnd();

        var resultTab = new TabPage("戦績");
        resultTab.Controls.Add(_grid);
        _tabs.TabPages.Add(resultTab);
        // Comment tabs are added after the results tab in CommentKind.All order, matching the
        // order of _commentTabs.
        foreach (var kind in CommentKind.All) AddCommentTab(kind);
        // Switching tabs can bring up a grid whose end is already visible, so it may need more
        // rows.
        _tabs.SelectedIndexChanged += (s, e) => LoadIfNearEnd();

        //表が主役。検索の場所（条件と命令）は表の上の帯にまとめる
        Controls.Add(_tabs);
        Controls.Add(BuildConditionPanel());
        Controls.Add(BuildToolBar());

        // This only fills the input fields; OnLoad starts the search once the window is laid out.
        if (initial != null) SetCondition(initial);

        // Both subscriptions are removed in OnFormClosed.
        _main.UmaMarkChanged += OnUmaMarkChanged;
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
    }

    /// <summary>別の画面で列の出し分けが変わったら、同じ設定を読んでいる表だけ作り直す。</summary>
    private void OnColumnVisibilityChanged(string key)
    {
        // The results grid has its own key, and each comment tab has a separate per-kind key, so
        // one change can rebuild several of them.
        if (key == ColumnsKey) ApplyColumns();
        //コメントの表は種別ごとにキーを持つ
        foreach (var tab in _commentTabs.Where(t => t.ColumnsKey == key)) tab.ApplyColumns();
    }

    /// <summary>表の上の「列の表示」で開く列選択。見ている表の列だけ選べる。</summary>
    private void ChooseVisibleColumns()
    {
        var title = _tabs.SelectedTab?.Text;
        // Index 0 is the results tab; -1 (no tab selected) also falls to it.
        if (_tabs.SelectedIndex <= 0) { RaceHistoryColumns.ChooseVisible(this, ColumnsKey, RaceHistoryColumns.Search, title); return; }
        _commentTabs[_tabs.SelectedIndex - 1].ChooseVisible(this, title);
    }

    /// <summary>設定を読み直して、表に出す列と描画の列を作り直す。</summary>
    private void ApplyColumns()
    {
        // The search column set minus whatever the user hid under ColumnsKey.
        ColumnLayout = RaceHistoryColumns.Visible(RaceHistoryColumns.Search, ColumnVisibility.Hidden(ColumnsKey));
        Columns = RaceHistoryColumns.Of(ColumnLayout);
        GridColumns.Apply(_grid, Columns);
        _grid.Invalidate();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        //条件の箱の高さを揃える
        ConditionGroupBox.EqualizeHeights(_race.Group, _umaGroup, _runGroup, _moreGroup);
        // Width is the grid's full width plus a vertical scrollbar, the window frame (Width -
        // ClientSize.Width) and 4 px of slack; height is left unbounded.
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth
            + (Width - ClientSize.Width) + 4, int.MaxValue, true);
        //条件付きで開いた時は、すぐに検索する
        if (GetCondition().HasAny) StartSearch();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // LoadMore's stop callback reads _cancel between batches, so closing during a load makes
        // it stop; the IsDisposed checks there cover the window disappearing during DoEvents.
        _cancel = true;      //読み込み中なら止めてから閉じる
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.UmaMarkChanged -= OnUmaMarkChanged;
        ColumnVisibility.Changed -= OnColumnVisibilityChanged;
        base.OnFormClosed(e);
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        //Enterで検索（表にいる時は表の操作に回す）
        if (keyData != Keys.Enter || _tabs.ContainsFocus) return base.ProcessDialogKey(keyData);
        StartSearch();
        return true;
    }

    //条件と命令は表の上の帯にまとめる。条件欄が長いから横にだらだら並べない
    private ToolStrip BuildToolBar()
    {
        var bar = ToolBars.Create(this);
        //アイコンの大きさはバーの表示倍率に合わせる
        var icon = ToolBars.IconSize(bar);
        _search = ToolBars.Button("検索", ToolIcons.Search(icon), "この条件で検索します（Enter）", StartSearch);
        // Stop only raises the flag; the running loop notices at its next stop-callback check.
        _stop = ToolBars.Button("中止", ToolIcons.Stop(icon), "読み込みを中止します", () => _cancel = true);
        _stop.Enabled = false;
        // Clearing writes an empty condition, which also empties the hidden summary slices and
        // track codes, and forgets the loaded saved-condition name.
        bar.Items.AddRange([_search, ToolBars.Button("クリア", ToolIcons.Clear(icon), "検索条件をクリアします",
            () => { SetCondition(new RaceUmaSearchCondition()); _savedMenu.LoadedName = ""; }),
            (_savedMenu = SavedConditions(bar)).Button, new ToolStripSeparator(),
            ToolBars.Button("集計", ToolIcons.Stats(icon), "この条件に一致する出走を、切り口ごとに集計します",
            () =>
            {
                // The summary receives the current input fields, not the condition the grid was
                // built from (_searched).
                var cond = GetCondition();   //条件欄の値そのものを集計の条件として送る
                if (!cond.HasAny) _status.Text = "検索条件を入力してください";
                else _main.ShowRaceUmaSummary(cond);
            }),
            new ToolStripSeparator(), _stop, _status]);
        _moreItems.Add(new ToolStripLabel("続き"));
        // Each button calls LoadMore with a count, which reads one batch of exactly that size
        // rather than looping.
        foreach (var n in MoreCounts)
            _moreItems.Add(ToolBars.Button(n.ToString(CultureInfo.InvariantCulture), null, $"続きを {n} 件読み込みます",
                () => LoadMore(count: n)));
        bar.Items.AddRange(ToolBars.AfterStatus(_moreItems));
        ShowMoreButtons();

        //見ている表の列を表ごとに選べる。選択中のタブの表が選ばれる（ChooseVisibleColumns）
        bar.Items.AddRange([ToolBars.ColumnsButton(bar, "選択中のタブの表に表示する列を選択します", ChooseVisibleColumns), ToolBars.SearchExportMenu(bar, () => _cursor?.HasMore == true, (excel, all) => Export(excel, all), "戦績の表", "戦績の表")]);
        return bar;
    }

    /// <summary>条件を保存して呼び出すメニュー。呼び出したら条件欄へ書き戻して検索する。</summary>
    private SavedConditionMenu SavedConditions(ToolStrip bar) => new(this, bar, "race_uma",
        () =>
        {
            var cond = GetCondition();
            // With no condition entered there is nothing to save, so null is returned.
            if (!cond.HasAny) return null;
            var saved = new SavedSearchCondition();
            saved.SetCondition(cond);
            return saved;
        },
        saved =>
        {
            // SetCondition also restores any summary slices and track codes stored in the saved
            // condition before searching.
            SetCondition(saved.GetCondition<RaceUmaSearchCondition>());
            StartSearch();
        },
        saved => string.Join("・", saved.GetCondition<RaceUmaSearchCondition>().DescribeItems()),
        SavedPeriodText,
        text => _status.Text = text);

    /// <summary>保存した条件の対象期間と、集計の切り口の文。</summary>
    internal static string SavedPeriodText(SavedSearchCondition saved)
    {
        var cond = saved.GetCondition<RaceUmaSearchCondition>();
        var period = SavedConditionMenu.PeriodText(cond.Period, cond.RaceDateFrom, cond.RaceDateTo);
        if (!saved.HasSummary) return period;
        // With SummaryKey "A" and SummaryColumnKey "B" this gives "A×B"; with a non-empty period P
        // the result is "P・A×B", and with an empty period it is just the words.
        var words = saved.SummaryColumnKey == "" ? saved.SummaryKey : $"{saved.SummaryKey}×{saved.SummaryColumnKey}";
        return period == "" ? words : $"{period}・{words}";
    }

    /// <summary>表の行をCSVかExcelへ出力する。all なら残りを読み込んでから出す。</summary>
    private void Export(bool excel, bool all)
    {
        // Export is refused mid-load because LoadMore does not re-enter and _rows is still
        // changing.
        if (_loading) { _status.Text = "読み込みが終わってから出力してください"; return; }
        // Since && binds tighter than ||, the export is refused when there was never a search, or
        // when there are no rows and a full export has nothing more to read.
        if (_cursor == null || _rows.Count == 0 && !(all && _cursor.HasMore)) { _status.Text = "出力する行がありません（検索してください）"; return; }
        if (all && _cursor.HasMore)
        {
            // Reads to the end or until stopped; the window may close during the message pumping
            // inside.
            LoadMore(all: true);
            if (IsDisposed) return;
            // A stopped full read writes no partial file and only reports the count.
            if (_cursor.HasMore) { _status.Text = $"{_rows.Count:0} 件（中止したので出力していません）"; return; }
        }
        var condition = new List<string> { "レース馬検索" };
        // _searched describes the rows on screen, even if the inputs were edited after the search.
        condition.AddRange(_searched.DescribeItems());   //出力するのは表を出した条件。中止して条件欄を書き替えても、表は古い条件のまま
        condition.Add(ToolBars.ExportCountText(_rows.Count, _cursor.HasMore));
        // Captions come from Columns and cells from ColumnLayout, which share one order, so
        // headers line up with values.
        var captions = Columns.Select(c => c.Caption).ToList();
        // The query is deferred, so rows are turned into text only when the save callback
        // enumerates them while writing.
        IEnumerable<IReadOnlyList<string>> Cells()
        {
            return _rows.Select(h => (IReadOnlyList<string>)ColumnLayout.Select(col =>
            {
                var style = default(CellStyle);   //行の装飾はファイルに残らないから使わない
                return RaceHistoryColumns.Text(col, h, ref style);
            }).ToList());
        }
        // The suggested file name carries the current time to the minute; only a non-null returned
        // path is reported as saved.
        var path = excel
            ? ExcelSave.Run(this, "レース馬検索の結果を保存", $"レース馬検索_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                file => TableExport.SaveExcel(file, "レース馬検索", condition, captions, Cells()))
            : OutputFileSave.Run(this, "レース馬検索の結果を保存", "CSV (*.csv)|*.csv", "Excel",
                $"レース馬検索_{DateTime.Now:yyyyMMdd_HHmm}.csv",
                file => TableExport.SaveCsv(file, condition, captions, Cells()));
        if (path != null) _main.SetStatus(path + " に保存しました");
    }

    //高さ1行の帯に条件をすべて並べると横に流れるので、箱に分けて並べる
    private Control BuildConditionPanel()
    {
        //距離から馬場状態まではRaceConditionFieldsにまとめた
        _umaGroup = new("馬・人");
        _umaGroup.AddRow("馬名", _umaName);
        _umaGroup.AddRow("父名", _fName);
        _umaGroup.AddRow("騎手", _kishuName);
        _umaGroup.AddRow("調教師", _chokyoshiName);
        // Labels and codes are paired here; the codes are what SexCodes carries into the
        // condition.
        foreach (var (label, code) in new[] { ("牡", "1"), ("牝", "2"), ("セン", "3") })
            _sex.Add((NewCheck(label), code));
        _umaGroup.AddRow("性別", _sex.Select(x => (Control)x.Box).ToArray());
        _runGroup = new("その出走");
        _runGroup.AddRow("着順", Range(_chakujunFrom, _chakujunTo), RaceConditionFields.InlineLabel("人気"), Range(_ninkiFrom, _ninkiTo));
        _runGroup.AddRow("枠", Range(_wakubanFrom, _wakubanTo), RaceConditionFields.InlineLabel("馬番"), Range(_umabanFrom, _umabanTo));
        _runGroup.AddRow("RI", Range(_riFrom, _riTo), RaceConditionFields.InlineLabel("間隔"), Range(_intervalFrom, _intervalTo));
        _runGroup.AddRow("条件変更", _joukenUp, _joukenDown, _joukenSame);
        _runGroup.AddRow("その他", _tanshuku, _tenkyu);
        _moreGroup = new("詳しい条件") { Margin = Padding.Empty };
        var moreLeft = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        // Name inputs go one pair per row and code inputs two pairs per row, via LabeledGrid's
        // perRow.
        moreLeft.Controls.Add(LabeledGrid("名前", 1, ("母", _mName), ("母父", _mfName), ("馬主", _banushiName), ("生産者", _breederName)));
        moreLeft.Controls.Add(LabeledGrid("コード", 2, ("馬", _umaCode), ("父", _sireCode), ("騎手", _kishuCode),
            ("母", _mCode), ("調教師", _chokyoshiCode), ("母父", _bmsCode), ("馬主", _banushiCode), ("生産者", _breederCode)));
        _moreGroup.AddBlock(moreLeft);
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
        // Boxes flow left to right in this order with no wrapping; OnLoad later equalizes their
        // heights.
        row.Controls.AddRange(new Control[] { _race.Group, _umaGroup, _runGroup, _moreGroup });

        //条件の箱の下に、条件欄に出さない集計の切り口を添える
        var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(6, 4, 6, 4) };
        // _summaryFilter sits under the boxes and stays hidden until SetCondition gives it text.
        panel.Controls.AddRange(new Control[] { row, _summaryFilter });
        return panel;
    }

    /// <summary>「AからB」の入力欄を横に並べる。</summary>
    private static Control Range(TextBox from, TextBox to)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(new Control[] { from, RaceConditionFields.Tilde(), to });
        return row;
    }

    /// <summary>見出しと、その下に「名前 [入力]」を perRow 組ずつ横へ並べていく表。</summary>
    private static Control LabeledGrid(string title, int perRow, params (string Label, TextBox Box)[] items)
    {
        // Each item takes a label column and an input column, so the column count is perRow * 2.
        var grid = new TableLayoutPanel
        {
            AutoSize = true, ColumnCount = perRow * 2, Margin = new(0, 0, 16, 0),
        };
        // The title goes in column 1, above the first input column, on row 0.
        grid.Controls.Add(new Label { Text = title, AutoSize = true, ForeColor = SystemColors.GrayText,
            Margin = new(0, 0, 0, 2), UseMnemonic = false }, 1, 0);
        for (var i = 0; i < items.Length; i++)
        {
            // Items start on row 1 under the title; for perRow 2 and i = 3, row = 1 + 1 = 2 and
            // col = (3 % 2) * 2 = 2, so the label lands in column 2 and the box in column 3.
            var row = 1 + i / perRow;
            var col = i % perRow * 2;
            grid.Controls.Add(new Label { Text = items[i].Label, AutoSize = true, Anchor = AnchorStyles.Right,
                Margin = new(col == 0 ? 0 : 10, 0, 4, 0), UseMnemonic = false }, col, row);
            grid.Controls.Add(items[i].Box, col + 1, row);
        }
        return grid;
    }

    /// <summary>指数などの数字用の欄（間口の詰め方はRaceConditionFieldsと共有）</summary>
    private static TextBox NewText(int chars) => RaceConditionFields.SmallText(chars);

    private static CheckBox NewCheck(string text) => RaceConditionFields.Check(text);

    /// <summary>条件欄から検索条件を作る。集計の切り口は集計から開いたときだけ値がある</summary>
    private RaceUmaSearchCondition GetCondition()
    {
        // Parses with the invariant culture; blank or unparsable text becomes null, which leaves
        // that bound unset.
        double? Num(TextBox t) => double.TryParse(t.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        // Grade-change codes: 1 for up, 2 for down, 0 for same; an empty set means none was
        // checked.
        var grades = new HashSet<int>();
        if (_joukenUp.Checked) grades.Add(1);
        if (_joukenDown.Checked) grades.Add(2);
        if (_joukenSame.Checked) grades.Add(0);
        var condition = new RaceUmaSearchCondition
        {
            UmaName = _umaName.Text.Trim(), UmaCode = _umaCode.Text.Trim(), KishuName = _kishuName.Text.Trim(),
            KishuCode = _kishuCode.Text.Trim(), ChokyoshiName = _chokyoshiName.Text.Trim(), ChokyoshiCode = _chokyoshiCode.Text.Trim(),
            BanushiCode = _banushiCode.Text.Trim(), BreederCode = _breederCode.Text.Trim(), SireCode = _sireCode.Text.Trim(),
            MCode = _mCode.Text.Trim(), BmsCode = _bmsCode.Text.Trim(), BanushiName = _banushiName.Text.Trim(),
            BreederName = _breederName.Text.Trim(), FName = _fName.Text.Trim(), MName = _mName.Text.Trim(), MfName = _mfName.Text.Trim(),
            RiFrom = Num(_riFrom), RiTo = Num(_riTo),
            ChakujunFrom = IntOf(_chakujunFrom), ChakujunTo = IntOf(_chakujunTo), NinkiFrom = IntOf(_ninkiFrom), NinkiTo = IntOf(_ninkiTo),
            WakubanFrom = IntOf(_wakubanFrom), WakubanTo = IntOf(_wakubanTo), UmabanFrom = IntOf(_umabanFrom), UmabanTo = IntOf(_umabanTo),
            IntervalFrom = IntOf(_intervalFrom), IntervalTo = IntOf(_intervalTo),
            SexCodes = RaceConditionFields.Checked(_sex),
            TanshukuShocker = _tanshuku.Checked, ChokyoshiChanged = _tenkyu.Checked, GradeJoukenChanged = grades,
            //集計から開いたときの切り口
            TrackCodes = new(_trackCodes), SummaryKeyName = _summaryKeyName, SummaryLabel = _summaryLabel,
            SummaryKeyName2 = _summaryKeyName2, SummaryLabel2 = _summaryLabel2
        };
        // Race fields are copied onto the condition after the horse and run fields are set.
        _race.Get().CopyTo(condition);
        return condition;
    }

    /// <summary>検索条件を条件欄へ書き戻す。</summary>
    private void SetCondition(RaceUmaSearchCondition c)
    {
        string S(int? v) => RaceConditionFields.Text(v);
        // Doubles are written in the invariant culture so that Num in GetCondition parses them
        // back.
        string D(double? v) => v?.ToString(CultureInfo.InvariantCulture) ?? "";
        _race.Set(c);
        _umaName.Text = c.UmaName; _umaCode.Text = c.UmaCode; _kishuName.Text = c.KishuName; _kishuCode.Text = c.KishuCode;
        _chokyoshiName.Text = c.ChokyoshiName; _chokyoshiCode.Text = c.ChokyoshiCode; _banushiCode.Text = c.BanushiCode;
        _breederCode.Text = c.BreederCode; _sireCode.Text = c.SireCode; _mCode.Text = c.MCode; _bmsCode.Text = c.BmsCode;
        _banushiName.Text = c.BanushiName; _breederName.Text = c.BreederName; _fName.Text = c.FName;
        _mName.Text = c.MName; _mfName.Text = c.MfName;
        _riFrom.Text = D(c.RiFrom); _riTo.Text = D(c.RiTo);
        _chakujunFrom.Text = S(c.ChakujunFrom); _chakujunTo.Text = S(c.ChakujunTo); _ninkiFrom.Text = S(c.NinkiFrom); _ninkiTo.Text = S(c.NinkiTo);
        _wakubanFrom.Text = S(c.WakubanFrom); _wakubanTo.Text = S(c.WakubanTo); _umabanFrom.Text = S(c.UmabanFrom); _umabanTo.Text = S(c.UmabanTo);
        _intervalFrom.Text = S(c.IntervalFrom); _intervalTo.Text = S(c.IntervalTo);
        RaceConditionFields.SetChecks(_sex, c.SexCodes);
        _tanshuku.Checked = c.TanshukuShocker; _tenkyu.Checked = c.ChokyoshiChanged;
        _joukenUp.Checked = c.GradeJoukenChanged.Contains(1); _joukenDown.Checked = c.GradeJoukenChanged.Contains(2);
        _joukenSame.Checked = c.GradeJoukenChanged.Contains(0);
        //集計から渡された切り口。条件欄には出さずに覚えておく
        (_summaryKeyName, _summaryLabel, _summaryKeyName2, _summaryLabel2) =
            (c.SummaryKeyName, c.SummaryLabel, c.SummaryKeyName2, c.SummaryLabel2);
        // The condition's track codes are copied rather than shared.
        _trackCodes = new(c.TrackCodes);
        //どのトラックで集計したかは条件欄に出さない切り口だから添えておかないと、どの集計の話か分からない
        var trackTexts = string.Join("・", _trackCodes.OrderBy(t => t, StringComparer.Ordinal).Select(t => new Track(t).ToS()));
        _summaryFilter.Text = (trackTexts == "" ? "" : $"［トラックコード {trackTexts}］")
            + (c.SummaryText == "" ? "" : $"［集計の区分 {c.SummaryText}］");
        // The label is shown only when there is a track or summary text to show.
        _summaryFilter.Visible = _summaryFilter.Text != "";
    }

    internal static int? IntOf(TextBox t) => RaceConditionFields.Int(t);

    private void AddCommentTab(CommentKind kind)
    {
        var tab = new TabPage(kind.Tab);
        var grid = new OddsGrid { Dock = DockStyle.Fill };
        tab.Controls.Add(grid);
        _tabs.TabPages.Add(tab);
        //戦績の表と同じ RaceRowsTab を使う
        var rt = new RaceRowsTab(grid, CommentLeft,
            new[] { ("コメント", new[] { new GridColumn(kind.Label, ColWidth.Full(100), HorizontalAlignment.Left) }) },
            (RaceUma h, int item, ref CellStyle style) =>
            {
                // Rows without a comment show blank; line breaks become spaces so a comment fits
                // one grid row.
                var text = h.Comment == null ? "" : kind.Get(h.Comment).ReplaceLineEndings(" ");
                CellColors.PaintComment(ref style, kind, text);
                return text;
            },
            h => EditComment(kind, h),
            (col, i) => Open(col, i));
        rt.RightToolTip = h => h.Comment == null ? null : kind.Get(h.Comment);
        rt.ColumnsKey = "race_uma_search_comment_" + kind.Key;      //出し分けを種別ごとに持つ
        // The tab starts from the current rows and shares _sort, so its header marks and order
        // match the results grid.
        rt.Reload(_rows);
        rt.Sort = _sort;
        rt.HeaderClicked += SortBy;
        rt.LeftRightClicked += (col, i, location) => ShowRaceMenu(col, i, grid, location);
        // Comment grids trigger further loading the same way the results grid does.
        grid.Scrolled += LoadIfNearEnd;
        grid.Resize += (s, e) => LoadIfNearEnd();
        _commentTabs.Add(rt);
    }

    private void EditComment(CommentKind kind, RaceUma h)
    {
        var svc = _main.Services.RaceUmaComment;
        // Fetches the stored comment record for this race and horse, or an empty one to fill in.
        var c = svc.GetOrEmpty(h.RaceCode, h.UmaCode);
        using var form = new FormCommentEdit($"{kind.Label}編集",
            $"{RaceHistoryColumns.FormatDate(h.RaceCode.RaceDate)} {h.RaceCode.ToDisplay()} {h.UmaName}", kind.Get(c));
        // Cancelling the dialog leaves the comment unchanged and saves nothing.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        kind.Set(c, form.CommentText.Trim());
        svc.Save(c);
        // The in-memory row gets the saved record, so every tab shows it after a repaint without
        // reloading.
        h.Comment = c;
        foreach (var t in _commentTabs) t.Repaint();
        _main.NotifyComputedChanged();
    }

    /// <summary>今見えている表（戦績と、コメントを一覧する表）。終わりに近づいたら読む</summary>
    private OddsGrid ActiveGrid => _tabs.SelectedIndex > 0 ? _commentTabs[_tabs.SelectedIndex - 1].Grid : _grid;

    /// <summary>行が変わったら、すべての表を作り直す</summary>
    private void RowsChanged()
    {
        // One extra row for the header.
        _grid.RowCount = _rows.Count + 1;
        _grid.Invalidate();
        foreach (var t in _commentTabs) t.Reload(_rows);
    }

    /// <summary>条件欄の条件で検索を始める。</summary>
    private void StartSearch()
    {
        // A new search is ignored while loading; the user has to stop the current load first.
        if (_loading) return;
        var condition = GetCondition();
        if (!condition.HasAny)
        {
            _status.Text = "検索条件を入力してください";
            return;
        }
        // The new cursor replaces the old one, and the old rows and sort are cleared below.
        _cursor = _main.Services.RaceUmaSearch.Search(condition);
        _searched = condition;     //条件欄はこのままにして検索し直せるから、表を出した条件はここで残す
        _loaded.Clear();
        // The sort is reset so that new results first appear in cursor order.
        _sort.Reset();
        _rows = [];
        RowsChanged();
        _grid.SelectAt(0, 1);      //古い結果が見えたまま新しい結果になるので、見出しの次へ戻る（戦績と同じ）
        // With no arguments, LoadMore reads until the visible end of the active grid is filled.
        LoadMore();
    }

    /// <summary>見えている末尾に近づいたら続きを読む（戦績の表と同じ）。</summary>
    private void LoadIfNearEnd()
    {
        if (_loading || _cursor == null || !_cursor.HasMore) return;
        // For 100 loaded rows, RowCount is 101, and with LoadAheadRows 5 a load starts once the
        // last visible row reaches 95.
        if (ActiveGrid.LastVisibleRow >= ActiveGrid.RowCount - 1 - LoadAheadRows)
            LoadMore();
    }

    /// <summary>見出しを押した列で並べ替える。続きがあれば全部読んでから並べる。</summary>
    private void SortBy(RaceHistoryCol col)
    {
        // Header clicks on unsortable columns, or during a load, do nothing.
        if (!RaceHistorySort.CanSort(col) || _loading) return;
        if (_cursor != null && _cursor.HasMore)
        {
            LoadMore(all: true);
            // After a stop, the grid keeps its previous order rather than sorting a partial set.
            if (IsDisposed || _cursor.HasMore) return;   //中止して読めただけの行だけを並べるより、その前のまま見せる
        }
        _sort.Click(col);
        _rows = _sort.Apply(_loaded);
        RowsChanged();
        _grid.SelectAt(0, 1);
        foreach (var tab in _commentTabs) tab.Grid.SelectAt(0, 2);
    }

    private void ShowMoreButtons()
    {
        // The more buttons show only when idle and the cursor reports unread rows.
        var visible = !_loading && _cursor?.HasMore == true;
        foreach (var item in _moreItems) item.Visible = visible;
    }

    /// <summary>
    /// Null until the first search; the export, load and sort paths check for that.
    /// </summary>
    private RaceUmaSearchCursor? _cursor;
    private bool _loading;
    private bool _cancel;

    /// <summary>続きを読む。count があればその件数だけ、all なら最後まで、どちらもなければ見えている末尾が埋まるまで。</summary>
    private void LoadMore(bool all = false, int? count = null)
    {
        // Guards against re-entry: DoEvents inside Next can dispatch clicks and scrolls that call
        // LoadMore again.
        if (_loading || _cursor == null) return;
        _loading = true;
        _cancel = false;
        _stop.Enabled = true;
        _search.Enabled = false;        //読み込んでいる間は検索し直せない
        _tabs.UseWaitCursor = true;
        try
        {
            // Loops only without an explicit count, while not stopped and rows remain, and either
            // reading everything or the active grid's last row is still visible; count 200
            // therefore makes one call.
            do
            {
                // Each call fetches up to count ?? 100 rows; the stop callback pumps messages and
                // returns true to stop, the date callback reports progress, and AddRows receives
                // each batch.
                _cursor.Next(count ?? 100, () => { Application.DoEvents(); return _cancel || IsDisposed; },
                    date => _status.Text = $"{_rows.Count:0} 件  読み込んでいます… {RaceHistoryColumns.FormatDate(date)}",
                    AddRows);
                // The window may have closed during DoEvents; the finally block still clears
                // _loading but skips touching the controls.
                if (IsDisposed) return;
            } while (!count.HasValue && !_cancel && _cursor.HasMore && (all || ActiveGrid.LastVisibleRow >= ActiveGrid.RowCount - 1));
        }
        finally
        {
            // Cleared even if Next throws, so later searches and loads are not locked out.
            _loading = false;
            if (!IsDisposed)
            {
                _stop.Enabled = false;
                _search.Enabled = true;
                _tabs.UseWaitCursor = false;
                // The status text tells whether more rows can still be read.
                _status.Text = _cursor.HasMore
                    ? $"{_rows.Count:0} 件（続きあり。下までスクロールするか、右の件数をクリックすると読み込みます）"
                    : $"{_rows.Count:0} 件";
                ShowMoreButtons();
            }
        }
    }

    private void AddRows(List<RaceUma> rows)
    {
        if (IsDisposed) return;
        // Each batch re-sorts all of _loaded, so the sorted view stays correct as rows arrive, at
        // a cost that grows with the row count.
        _loaded.AddRange(rows);
        _rows = _sort.Apply(_loaded);
        RowsChanged();
        // Update paints the invalidated grid at once, because the loop only pumps messages through
        // DoEvents.
        ActiveGrid.Update();
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            // Header cells use the column's header alignment and get the sort indicator from
            // _sort.
            var style = CellStyle.Aligned(Columns[e.Col].HeaderAlign);     //表の見出しと同じ
            _sort.PaintHeader(ColumnLayout[e.Col], ref style);
            _grid.PaintCell(e, Columns[e.Col].Caption, style);
            return;
        }
        var style2 = Columns.CellStyleOf(e.Col);
        var i = e.Row - 1;
        // Any grid row past the loaded rows is painted blank.
        var text = i < _rows.Count ? RaceHistoryColumns.Text(ColumnLayout[e.Col], _rows[i], ref style2) : "";
        _grid.PaintCell(e, text, style2);
    }

    /// <summary>行の動作。馬名の列は馬を、マスタへつながる列はその画面を、それ以外は出馬表を開く</summary>
    private void Open(int col, int row)
    {
        // Converts the grid column and row into a column kind and a data index.
        if (col < 0 || col >= ColumnLayout.Length) return;
        Open(ColumnLayout[col], row - 1);
    }

    private void Open(RaceHistoryCol? col, int i)
    {
        if (i < 0 || i >= _rows.Count) return;
        var h = _rows[i];
        // Priority order: the horse-name column opens the horse; the opponent column opens the
        // opponent when its code is non-empty; a column that links to a master opens that screen;
        // anything else opens the race's entries.
        if (col == RaceHistoryCol.UmaName) { _main.ShowUma(h.UmaCode); return; }
        if (col == RaceHistoryCol.AiteUmaName && h.AiteUmaCode != "") { _main.ShowUma(h.AiteUmaCode); return; }
        if (col is { } c && SeisekiMasterLink.Open(_main, SeisekiMasterLink.Of(c, h))) return;
        _main.ShowEntries(h.RaceCode);
    }

    private void ShowRaceMenu(RaceHistoryCol? col, int i, Control owner, Point location)
    {
        if (i < 0 || i >= _rows.Count) return;
        var h = _rows[i];
        // When Checks shows its own menu, or the column links to a master, the race menu is not
        // shown.
        if (col is { } c && (Checks.ShowMenu(owner, location, c, h) || SeisekiMasterLink.Of(c, h) != null)) return;
        RaceMenu.Show(_main, owner, location, h.RaceCode, h.Race);
    }

    /// <summary>印が付け直されたレースの行があれば、その行の印を読み直して描き直す</summary>
    private void OnUmaMarkChanged(RaceCode raceCode)
    {
        // Rows are matched by RaceCode.Value; races with no row here are ignored.
        var rows = _rows.Where(h => h.RaceCode.Value == raceCode.Value).ToList();
        if (rows.Count == 0) return;
        var marks = _main.Services.UmaMark.GetByRaceCode(raceCode);
        // Horses without a mark get an empty string.
        foreach (var h in rows) h.YosouMark = marks.GetValueOrDefault(h.UmaCode, "");
        _grid.Invalidate();
        foreach (var t in _commentTabs) t.Repaint();
    }

    //コメントを一覧する表で、コメントの左に並べる列
    private static readonly RaceHistoryCol[] CommentLeft =
        [RaceHistoryCol.Date, RaceHistoryCol.Place, RaceHistoryCol.RaceNumber, RaceHistoryCol.UmaName, RaceHistoryCol.RaceName, RaceHistoryCol.Jouken, RaceHistoryCol.Course, RaceHistoryCol.Tousu, RaceHistoryCol.Umaban, RaceHistoryCol.Mark, RaceHistoryCol.Odds, RaceHistoryCol.Ninki, RaceHistoryCol.Chakujun, RaceHistoryCol.Kinryo, RaceHistoryCol.Minarai, RaceHistoryCol.Kishu, RaceHistoryCol.TimeDiff, RaceHistoryCol.Agari, RaceHistoryCol.Ri, RaceHistoryCol.Fi, RaceHistoryCol.Li];
}
