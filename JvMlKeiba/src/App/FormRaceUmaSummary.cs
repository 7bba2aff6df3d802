/*
 * Shows a window that tallies race-history results for a search condition and breaks them down by
 * one chosen key, or by a row key × column key cross table. Build runs the service once, after the
 * form is shown, while pumping messages so a progress dialog and cancellation keep working, and
 * keeps the resulting `_summary`. Every later change (key, column key, metric, minimum runs, sort)
 * only goes through ShowRows, which rebuilds `_rows` or `_cross` and the grid's columns and row
 * count from that summary. Grid_DrawCell then paints each cell on demand from this state. Export
 * writes either the visible cross table or per-key sections.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 戦歴を切り口ごとに集計する一覧です。
/// 背景で条件に一致するレースを数え(途中経過と中断を出して止められる)、切り口の選択や
/// 2軸(縦×横)への差し替えでは読み込まずに集計を作り直します。生の値を持つので、最少出走数の
/// 調整も瞬時です。
/// </summary>
public sealed class FormRaceUmaSummary : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;

    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>
    /// 2軸（縦×横）の横の列数の上限です。超えた区分は横に表示せず、その旨を表示します。
    /// </summary>
    private const int MaxCrossColumns = 40;

    /// <summary>
    /// 次に開く画面でも集計の切り口と値を引き継ぎます（アプリ内に持つだけで保存しない）。
    /// </summary>
    private static int _lastKey;

    /// <summary>
    /// Selected index of the column-key box, where 0 is the leading "none" entry, so index i means
    /// `RaceUmaSummaryKey.All[i - 1]`.
    /// </summary>
    private static int _lastColumnKey;

    /// <summary>
    /// Index into Metrics; it is kept across windows like the two key indices.
    /// </summary>
    private static int _lastMetric;

    private readonly FormMain _main;
    private readonly RaceUmaSearchCondition _condition;
    private readonly ToolStrip _tool;

    private readonly ToolStripComboBox _key = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        ToolTipText = "集計の切り口（縦）",
        MaxDropDownItems = 40
    };

    private readonly ToolStripComboBox _columnKey = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        ToolTipText = "横の切り口（選択すると、縦×横の2軸の表になる）",
        MaxDropDownItems = 40
    };

    private readonly ToolStripComboBox _metric = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        ToolTipText = "2軸のマスに表示する値"
    };

    /// <summary>
    /// Read through MinTotal, so text that is not a positive integer acts as 1.
    /// </summary>
    private readonly ToolStripTextBox _minTotal = new()
    {
        Text = "1",
        ToolTipText = "出走数がこれより少ない区分は表示しません",
        TextBoxTextAlign = HorizontalAlignment.Right
    };

    private readonly ToolStripLabel _status = ToolBars.Status();

    private readonly OddsGrid _grid = new()
    {
        Dock = DockStyle.Fill,
        FixedRows = 1
    };

    /// <summary>
    /// Replaced as a whole by Build; until then it is an empty summary.
    /// </summary>
    private RaceUmaSummary _summary = new();

    /// <summary>
    /// Single-axis rows in display order, without the total row: grid row `FixedRows + 1 + i` shows
    /// `_rows[i]`.
    /// </summary>
    private List<RaceUmaSummaryRow> _rows = [];

    /// <summary>
    /// 2軸(縦×横)の表示順＝値ソートの順（Cells の位置と区別するため行番号で持つ）。
    /// </summary>
    private List<int> _crossOrder = [];

    /// <summary>
    /// The column set the grid currently uses; SetColumns compares against it to skip re-applying
    /// identical columns.
    /// </summary>
    private GridColumn[] _columns = SingleColumns;

    /// <summary>
    /// Band captions for the two-row header; PaintHeader indexes it at `Group(col) + 1`.
    /// </summary>
    private List<(string Caption, int Cols)> _chakuGroups = [];

    private static readonly GridColumn[] SingleColumns =
    [
        new GridColumn("区分", ColWidth.Full(16), AlignLeft),
        new GridColumn("1着", 4, AlignRight) { Grow = true },
        new GridColumn("2着", 4, AlignRight) { Grow = true },
        new GridColumn("3着", 4, AlignRight) { Grow = true },
        new GridColumn("着外", 6, AlignRight) { Grow = true },
        new GridColumn("計", 6, AlignRight) { Grow = true },
        new GridColumn("勝率", 6, AlignRight),
        new GridColumn("連対率", 6, AlignRight),
        new GridColumn("複勝率", 6, AlignRight),
        new GridColumn("単回収", 6, AlignRight),
        new GridColumn("平均人気", 5, AlignRight),
        new GridColumn("平均着順", 5, AlignRight)
    ];

    /// <summary>
    /// 見出しのクリックで切り替えられる値（SingleColumns の列位置と対応。区分は null）。
    /// </summary>
    private static readonly Func<RaceUmaSummaryRow, double?>?[] SingleSortValues =
    [
        null,
        r => r.Chaku1,
        r => r.Chaku2,
        r => r.Chaku3,
        r => r.Chakugai,
        r => r.Total,
        r => r.WinRatio,
        r => r.RentaiRatio,
        r => r.FukushoRatio,
        r => r.TanshoReturn,
        r => r.AverageNinki,
        r => r.AverageChakujun
    ];

    /// <summary>
    /// Non-null only while a cross table is shown; drawing, sorting, opening and export all branch
    /// on it.
    /// </summary>
    private RaceUmaCross? _cross;

    /// <summary>
    /// 0 means unsorted, because column 0 is always the label column and cannot be a sort key.
    /// </summary>
    private int _sortCol;

    private bool _sortDescending;
    /// <summary>
    /// Set for the whole of Build; ShowRows, OpenCell and Export do nothing while it is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Polled by Build's stop callback; it is set by the progress dialog, by closing and by Apply.
    /// </summary>
    private bool _cancel;
    /// <summary>
    /// While set, Rebuild returns without saving indices or redrawing.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// The order must match the `_metric` items because the stored index selects the entry. The
    /// second field is the width of each value column in the plain cross layout. Names are matched
    /// as strings by IsChaku and MetricText.
    /// </summary>
    private static readonly (string Name, int FixedCols, Func<RaceUmaSummaryRow, double?> Value)[] Metrics =
    [
        ("着度数", 0, r => r.Chaku1),
        ("出走数", 6, r => r.Total),
        ("勝率", 6, r => r.WinRatio),
        ("連対率", 6, r => r.RentaiRatio),
        ("複勝率", 6, r => r.FukushoRatio),
        ("単回収", 6, r => r.TanshoReturn)
    ];

    /// <summary>
    /// Row count and any interruption note from the last Build; ShowRows puts it before its own
    /// status text.
    /// </summary>
    private string _loadStatus = "";

    /// <summary>
    /// Only sets up controls and handlers; the data is loaded later in OnShown.
    /// </summary>
    public FormRaceUmaSummary(FormMain main, RaceUmaSearchCondition condition)
    {
        _tool = ToolBars.Create(this);
        _main = main;
        _condition = condition;
        AppIcon.Apply(this);
        Text = "戦歴の集計";

        _updating = true;
        // The "none" entry comes first, which shifts every column-key index by one compared with
        // `_key`.
        _columnKey.Items.Add("（なし）");
        foreach (var key in RaceUmaSummaryKey.All)
        {
            _key.Items.Add(key.Group + "｜" + key.Name);
            _columnKey.Items.Add(key.Group + "｜" + key.Name);
        }

        foreach (var metric in Metrics)
            _metric.Items.Add(metric.Name);
        // Restores the previous window's choice when it is still in range, otherwise falls back to
        // the first item.
        _key.SelectedIndex = _lastKey < _key.Items.Count ? _lastKey : 0;
        _columnKey.SelectedIndex = _lastColumnKey < _columnKey.Items.Count ? _lastColumnKey : 0;
        _metric.SelectedIndex = _lastMetric < _metric.Items.Count ? _lastMetric : 0;

        // Converts logical widths to device pixels for the current DPI.
        var width = LogicalToDeviceUnits(230);
        _key.ComboBox.Width = width;
        _columnKey.ComboBox.Width = width;
        _metric.ComboBox.Width = LogicalToDeviceUnits(80);
        _minTotal.TextBox.Width = LogicalToDeviceUnits(50);
        _updating = false;

        // 切り口の変更は読み込みません（集計は生の値を持つので、表示を組み立て直すだけ）。
        _key.SelectedIndexChanged += (_, _) => Rebuild();
        _columnKey.SelectedIndexChanged += (_, _) => Rebuild();
        _metric.SelectedIndexChanged += (_, _) => Rebuild();
        // Changing the minimum only re-filters, keeping the sort, while the key and metric boxes
        // go through Rebuild and reset it.
        _minTotal.TextChanged += (_, _) => ShowRows();
        ToolBars.IconSize(_tool);

        var export = ToolBars.ExportMenu(_tool, "集計をファイルに保存します（先頭に検索の条件）",
            ("Excel（全切り口）", true, () => Export(true, true)),
            ("Excel（この表）", true, () => Export(true, false)),
            ("CSV（全切り口）", false, () => Export(false, true)),
            ("CSV（この表）", false, () => Export(false, false)));
        _tool.Items.AddRange([SavedConditions().Button, new ToolStripSeparator(),
            new ToolStripLabel("切り口"), _key, new ToolStripLabel("×"), _columnKey,
            new ToolStripLabel("値"), _metric,
            new ToolStripSeparator(),
            new ToolStripLabel("最少出走数"), _minTotal,
            new ToolStripSeparator(),
            _status, export]);

        GridColumns.Apply(_grid, _columns);
        _grid.DrawCell += Grid_DrawCell;
        // 見出しのクリックで並び替え、ダブルクリックで戦歴の検索を開く。
        _grid.HeaderClicked += SortBy;
        // Column and row arrive in grid coordinates, header rows included; OpenCell maps them.
        _grid.CellDoubleClicked += (col, row) => OpenCell(col, row);
        // Enter でも開く。
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            OpenCell(_grid.CurrentCol, _grid.CurrentRow);
            e.Handled = true;
        };
        Controls.Add(_grid);
        Controls.Add(_tool);
    }

    /// <summary>
    /// Sizes the window before it is shown. The width is the grid's column width plus a scrollbar
    /// and 4 px, but never less than the summed toolbar item widths plus 110 logical units. The
    /// height fits the toolbar and 32 rows.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var frame = Width - ClientSize.Width;
        var vertical = Height - ClientSize.Height;
        var bar = _tool.Items.Cast<ToolStripItem>().Sum(i => i.Width + i.Margin.Horizontal)
            + LogicalToDeviceUnits(110);
        var gridWidth = Math.Max(_grid.GetGridWidth()
            + SystemInformation.VerticalScrollBarWidth + 4, bar);
        // 32 行分の高さで開きます。収まらない分は縦スクロール。
        _main.FitChild(this, gridWidth + frame,
            _tool.Height + _grid.RowHeight * 32 + vertical, true);
        ActiveControl = _grid;
    }

    /// <summary>
    /// Loading starts only once the window is visible, so the progress dialog appears over it.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Build();
    }

    /// <summary>
    /// Makes a running Build stop at its next poll; the window still closes.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _cancel = true;
        base.OnFormClosing(e);
    }

    /// <summary>
    /// 条件に一致するレースを背景で数えて集計に込めます。
    /// 途中経過と中断を出して止められます（ウィンドウは残します）。
    /// </summary>
    private void Build()
    {
        // Guards against re-entry, since DoEvents inside the scan can deliver another request.
        if (_loading)
            return;
        _loading = true;
        _cancel = false;
        _grid.UseWaitCursor = true;
        _status.Text = "読み込んでいます…";

        // 走査の途中でもウィンドウのメッセージ処理を進める。
        var dialog = FormProgress.Open(_main, "戦歴の集計",
            "条件に一致するレースを検索しています…", () => _cancel = true);
        // Stays false if the service throws; the finally block still closes the dialog.
        var truncated = false;
        try
        {
            (_summary, truncated) = _main.Services.RaceUmaSummary.Build(_condition,
                () =>
                {
                    // Pumps messages on each poll so the UI and the dialog's stop button respond.
                    // Returning true tells the service to stop, both when cancelled and when the
                    // window has been disposed meanwhile.
                    Application.DoEvents();
                    return _cancel || IsDisposed;
                },
                (date, count) =>
                {
                    var caption = $"{RaceHistoryColumns.FormatDate(date)} のデータを読み込んでいます（{count:0} 件）";
                    dialog.Report(caption);
                    _status.Text = caption;
                });
        }
        finally
        {
            // Cleared before ShowRows, which would otherwise return early without drawing.
            _loading = false;
            dialog.Close();
            dialog.Dispose();
            // The window may have been closed and disposed during DoEvents, so its controls are
            // touched only if it still exists.
            if (!IsDisposed)
            {
                _grid.UseWaitCursor = false;
                _loadStatus = $"{_summary.Count:0} 走" + (truncated ? "（中止しました。ここまでの集計です）" : "");
                ShowRows();
            }
        }
    }

    /// <summary>
    /// 保存した集計を呼び出す（検索の条件に加え、切り口と集約した値を残せます）。
    /// </summary>
    private SavedConditionMenu SavedConditions() =>
        new(this, _tool, "race_uma",
            () =>
            {
                // Captures the current keys and metric by caption; no column key (index 0) is
                // saved as "".
                var saved = new SavedSearchCondition
                {
                    SummaryKey = _key.SelectedItem as string ?? "",
                    SummaryColumnKey = _columnKey.SelectedIndex >= 1 ? (string)_columnKey.SelectedItem! : "",
                    SummaryMetric = _metric.SelectedItem as string ?? ""
                };
                saved.SetCondition(_condition);
                return saved;
            },
            Apply,
            saved => string.Join("・", saved.GetCondition<RaceUmaSearchCondition>()!.DescribeItems()),
            FormRaceUmaSearch.SavedPeriodText,
            text => _status.Text = text);

    /// <summary>
    /// Opens a new window instead of reloading this one. The saved captions are converted to
    /// indices and stored in the static fields, which the new window's constructor reads. A caption
    /// that is not found keeps the previous index.
    /// </summary>
    private void Apply(SavedSearchCondition saved)
    {
        if (saved.HasSummary)
        {
            _lastKey = SelectIndexOf(_key, saved.SummaryKey, _lastKey);
            _lastColumnKey = saved.SummaryColumnKey == "" ? 0 : SelectIndexOf(_columnKey, saved.SummaryColumnKey, _lastColumnKey);
            _lastMetric = SelectIndexOf(_metric, saved.SummaryMetric, _lastMetric);
        }
        var condition = saved.GetCondition<RaceUmaSearchCondition>()!;
        // Recomputes the saved period relative to today before it is searched.
        condition.ApplyPeriod(DateTime.Today);
        // 保存した条件で新しい画面を開き、この画面は読み込みを止めて閉じます。
        _cancel = true;
        _main.ShowRaceUmaSummary(condition);
        if (!IsDisposed)
            Close();
    }

    /// <summary>
    /// Matches the whole item by equality; a missing text returns `fallback` instead of -1.
    /// </summary>
    internal static int SelectIndexOf(ToolStripComboBox box, string text, int fallback)
    {
        var index = box.Items.IndexOf(text);
        return index < 0 ? fallback : index;
    }

    /// <summary>
    /// 切り口や値の選択を覚えて、並び替えを解いて表示し直します。
    /// </summary>
    private void Rebuild()
    {
        if (_updating)
            return;
        // Stored so the next window opens with the same choices.
        _lastKey = _key.SelectedIndex;
        _lastColumnKey = _columnKey.SelectedIndex;
        _lastMetric = _metric.SelectedIndex;
        // Resets the sort because the columns may have changed meaning.
        _sortCol = 0;
        ShowRows();
    }

    /// <summary>
    /// `Math.Max` maps a missing selection (-1) to the first key.
    /// </summary>
    private RaceUmaSummaryKey CurrentKey => RaceUmaSummaryKey.All[Math.Max(_key.SelectedIndex, 0)];

    /// <summary>
    /// Index 0 is the "none" entry; for example, index 3 gives `All[2]`.
    /// </summary>
    private RaceUmaSummaryKey? ColumnKey =>
        _columnKey.SelectedIndex < 1 ? null : RaceUmaSummaryKey.All[_columnKey.SelectedIndex - 1];

    private (string Name, int FixedCols, Func<RaceUmaSummaryRow, double?> Value) Metric =>
        Metrics[Math.Max(_metric.SelectedIndex, 0)];

    /// <summary>
    /// The cross table with the first metric uses the multi-column layout of CrossChakuColumns
    /// instead of one value per column.
    /// </summary>
    private bool IsChaku => _cross != null && Metric.Name == "着度数";

    /// <summary>
    /// Surrounding spaces are trimmed. Empty, non-numeric, 0 or negative text all give 1, and " 5 "
    /// gives 5.
    /// </summary>
    private int MinTotal =>
        int.TryParse(_minTotal.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0
            ? n : 1;

    /// <summary>
    /// 集計を今の切り口・値・並び順で表示し直します。
    /// </summary>
    private void ShowRows()
    {
        // During loading `_summary` is still the old object, so drawing waits for Build's final
        // call.
        if (_loading)
            return;
        var column = ColumnKey;
        var status = "";
        _cross = null;
        if (column != null)
        {
            // Returns null when the pair cannot be crossed; the status messages below give the
            // reasons this code distinguishes.
            _cross = _summary.Cross(CurrentKey, column, MinTotal, MaxCrossColumns);
            // 横にできない場合も表全体を消さず、1軸のまま出して理由と直し方を添えます。
            if (_cross == null)
                status = CurrentKey.IsMulti || column.IsMulti
                    ? "　この切り口は1走が複数の区分に含まれるので2軸に使用できません。1軸で表示しています"
                    : _summary.CrossAvailable
                        ? $"　この切り口は区分が多すぎて2軸に使用できません。1軸で表示しています"
                        : $"　2軸は {600000:0} 件までです（条件を絞ってください）。1軸で表示しています";
            else if (_cross.HiddenColumns > 0)
                status = $"　横は先頭の {_cross.Columns.Count} 区分（ほか {_cross.HiddenColumns:0} 区分は表示していません）";
        }

        // 値の選択は2軸のときだけ使えます。
        _metric.Enabled = _cross != null;
        if (_cross != null)
        {
            var metric = Metric;
            // Evaluated once here so that SortValue and the column layout agree.
            var chaku = IsChaku;
            IEnumerable<int> order;
            if (chaku)
            {
                _chakuGroups = CrossChakuColumns.Groups(_cross);
                SetColumns(CrossChakuColumns.Build(_summary.Total, _cross), 5, _chakuGroups);
            }
            else
            {
                GridColumn[] columns =
                [
                    new GridColumn("区分", ColWidth.Full(16), AlignLeft),
                    new GridColumn("合計", metric.FixedCols, AlignRight),
                    .. _cross.Columns.Select(c => new GridColumn(c.Label, metric.FixedCols, AlignRight))
                ];
                SetColumns(columns, fixedCols: 2);
            }

            // Sort key for one cross row (an index into `_cross.Rows`). The label and total
            // columns fall back to the row's own totals through CrossCellOf. A column past the
            // last cross column yields null.
            double? SortValue(int r) => CrossCellOf(_sortCol, r) is { } cell
                ? chaku ? CrossChakuColumns.Value(cell, CrossChakuColumns.Part(_sortCol)) : metric.Value(cell)
                : null;

            // Row indices are sorted instead of rows, so `_cross.Rows` and `Cells` keep their
            // positions and `_crossOrder` maps from display to data.
            order = Enumerable.Range(0, _cross.Rows.Count);
            // The bound check matters because a previous sort column may be past the end of a
            // narrower column set. Nulls go last in both directions through MinValue and MaxValue;
            // the LINQ ordering is stable, so ties keep their original order.
            if (_sortCol > 0 && _sortCol < _columns.Length)
                order = _sortDescending
                    ? order.OrderByDescending(r => SortValue(r) ?? double.MinValue)
                    : order.OrderBy(r => SortValue(r) ?? double.MaxValue);
            _crossOrder = order.ToList();
            // Adds one row for the totals row plus the header rows, which are 2 in the chaku
            // layout.
            _grid.RowCount = _crossOrder.Count + 1 + _grid.FixedRows;
            Text = WindowTitle.Of("戦歴の集計", CurrentKey.Name + "×" + column!.Name);
        }
        else
        {
            SetColumns(SingleColumns, fixedCols: 0);
            var rows = _summary.RowsOf(CurrentKey, MinTotal);
            if (_sortCol > 0 && _sortCol < SingleSortValues.Length
                && SingleSortValues[_sortCol] is { } value)
                rows = (_sortDescending
                    ? rows.OrderByDescending(r => value(r) ?? double.MinValue)
                    : rows.OrderBy(r => value(r) ?? double.MaxValue)).ToList();
            _rows = rows;
            // SetColumns just set FixedRows to 1, so this is one header row, one totals row and
            // the data rows.
            _grid.RowCount = _rows.Count + 2;
            Text = WindowTitle.Of("戦歴の集計", CurrentKey.Name + "別");
        }

        // 現在の行が見出しに入ったら、先頭のデータ行へ移します。
        if (_grid.CurrentRow < _grid.FixedRows)
            _grid.SelectAt(Math.Min(_grid.CurrentCol, _columns.Length - 1), _grid.FixedRows);

        _status.Text = _loadStatus + status;
        _grid.Invalidate();
    }

    /// <summary>
    /// 列を差し替えます。groups があれば見出しを二重にします（2軸の着度数）。
    /// </summary>
    private void SetColumns(GridColumn[] columns, int fixedCols,
        IReadOnlyList<(string Caption, int Cols)>? groups = null)
    {
        // Header rows and bands are updated on every call, even when the columns are unchanged and
        // the method returns early below.
        _grid.FixedRows = groups == null ? 1 : 2;
        // 二重見出しでなければ、前に作った見出しの帯を消します。
        if (groups == null)
            _grid.SetHeaderSpans(null);
        else
            GridColumns.ApplyGroups(_grid, groups);
        // Compares element by element, so an equal column set keeps the grid's current widths and
        // fixed columns.
        if (_columns.AsSpan().SequenceEqual(columns))
            return;
        _columns = columns;
        _grid.FixedCols = fixedCols;
        // 固定した列は見出しの色にしない。
        _grid.FixedColsAsHeader = false;
        GridColumns.Apply(_grid, _columns);
    }

    /// <summary>
    /// ダブルクリックしたセルの区分（2軸は縦・横）で絞って戦歴の検索を開きます。
    /// 合計は元の条件のまま開きます。
    /// </summary>
    private void OpenCell(int col, int row)
    {
        // Double-clicks on header rows are ignored.
        if (_loading || row < _grid.FixedRows)
            return;
        // 1軸は、合計行なら元の条件、区分の行ならその区分で絞って開く。
        if (_cross == null)
        {
            // The first row below the header is the totals row; rows past `_rows` open nothing.
            if (row == _grid.FixedRows)
                _main.ShowRaceUmaSearch(_condition);
            else if (row - _grid.FixedRows - 1 < _rows.Count)
                _main.ShowRaceUmaSearch(_condition.WithSummary(CurrentKey.Name, _rows[row - _grid.FixedRows - 1].Label));
            return;
        }
        // Cross table: each axis adds its label filter only when the click falls on that axis's
        // category. A data row in the label or total column filters by the row alone, the totals
        // row under a value column filters by the column alone, and the totals corner opens the
        // unfiltered search.
        var column = CrossColumnIndex(col);
        var columnLabel = column is >= 0 and var c && c < _cross.Columns.Count ? _cross.Columns[c].Label : null;
        var rowVisual = row - _grid.FixedRows - 1;
        var rowLabel = rowVisual >= 0 && rowVisual < _crossOrder.Count ? _cross.Rows[_crossOrder[rowVisual]].Label : null;
        if (rowLabel != null && columnLabel != null)
            _main.ShowRaceUmaSearch(_condition.WithSummary(CurrentKey.Name, rowLabel, ColumnKey!.Name, columnLabel));
        else if (rowLabel != null)
            _main.ShowRaceUmaSearch(_condition.WithSummary(CurrentKey.Name, rowLabel));
        else if (columnLabel != null)
            _main.ShowRaceUmaSearch(_condition.WithSummary(ColumnKey!.Name, columnLabel));
        else
            _main.ShowRaceUmaSearch(_condition);
    }

    /// <summary>
    /// 見出しのクリックで並び替えます（1回目は大きい順、2回目は小さい順、3回目で元の順）。
    /// 区分列のクリックは元の順に戻します。
    /// </summary>
    private void SortBy(int col, int row)
    {
        // Cycle on a value column: the first click sorts descending, the second ascending, the
        // third clears. For example, clicking col 3 three times gives (3, desc), (3, asc), (0).
        // Clicking col 0 always clears.
        if (col < 0 || col >= _columns.Length)
            return;
        // 二重見出しの上段のクリックは、その帯の最初の列で並べ替えます。
        if (IsChaku && row == 0 && col > 0)
            col = CrossChakuColumns.FirstCol(CrossChakuColumns.Group(col));
        if (col > 0 && col == _sortCol && !_sortDescending)
            (_sortCol, _sortDescending) = (0, false);
        else if (col > 0 && col == _sortCol)
            _sortDescending = false;
        else
            (_sortCol, _sortDescending) = (col, col > 0);
        ShowRows();
        // Moves the cursor to column 0 of the first row below the header, which is the totals row.
        _grid.SelectAt(0, _grid.FixedRows);
    }

    /// <summary>
    /// 集計を Excel か CSV に保存します。先頭に検索の条件を添え、全切り口は切り口ごとに分けます。
    /// 2軸(縦×横)の表を開いている場合は、この表を表示の並びのまま出します。
    /// </summary>
    private void Export(bool excel, bool all)
    {
        // During loading `_summary` is incomplete, so export is refused.
        if (_loading)
        {
            _status.Text = "読み込みが終わってから出力してください";
            return;
        }

        // 先頭に付ける検索の条件。
        List<string> condition = ["戦歴の集計", .. _condition.DescribeItems()];
        if (MinTotal > 1)
            condition.Add($"最少出走数＝{MinTotal}");
        // The run count is always the last condition line; the axis description is inserted at
        // index 1, just after the title.
        condition.Add($"{_summary.Count} 走");

        string file;
        if (!all && _cross != null)
        {
            condition.Insert(1, $"{CurrentKey.Name}×{ColumnKey!.Name}（{Metric.Name}）");
            var captions = IsChaku
                ? CrossChakuColumns.ExportCaptions(_cross).ToList()
                : _columns.Select(c => c.Caption).ToList();
            // Text without the style argument; the styling used for painting is dropped.
            IReadOnlyList<string> ExportRow(int r) => _columns.Select((_, c) => CrossText(c, r)).ToList();
            // Exports grid rows from the totals row to the end, so the file has the same order as
            // the screen, the current sort included.
            IEnumerable<IReadOnlyList<string>> ExportRows() =>
                Enumerable.Range(_grid.FixedRows, _grid.RowCount - _grid.FixedRows).Select(ExportRow);
            file = excel
                   ? ExcelSave.Run(this, "戦歴の集計を保存",
                        $"戦歴の集計_{CurrentKey.Name}×{ColumnKey!.Name}_{Metric.Name}.xlsx",
                        f => TableExport.SaveExcel(f, "戦歴の集計", condition, captions, ExportRows()))
                   : OutputFileSave.Run(this, "戦歴の集計を保存",
                        "CSV (*.csv)|*.csv",
                        "Excel",
                        $"戦歴の集計_{CurrentKey.Name}×{ColumnKey!.Name}_{Metric.Name}.csv",
                        f => TableExport.SaveCsv(f, condition, captions, ExportRows()));
        }
        else
        {
            // 各表の先頭は合計の行。
            List<RaceUmaSummaryRow> Ranked(IEnumerable<RaceUmaSummaryRow> rows) =>
                [.. new[] { _summary.Total }.Concat(rows)];

            List<RaceUmaSummaryExport.Section> sections;
            // The single-axis view exports `_rows` in the shown order. When a cross table is
            // shown, this key's unsorted rows are exported instead.
            if (!all)
                sections = [new RaceUmaSummaryExport.Section(CurrentKey.Name,
                    Ranked(_cross == null ? _rows : _summary.RowsOf(CurrentKey, MinTotal)))];
            else
                sections = RaceUmaSummaryKey.All.Select(k =>
                    new RaceUmaSummaryExport.Section(k.Name, Ranked(_summary.RowsOf(k, MinTotal)))).ToList();
            var name = "戦歴の集計_" + (all ? "全切り口" : CurrentKey.Name);
            file = excel
                   ? ExcelSave.Run(this, "戦歴の集計を保存", name + ".xlsx",
                        f => RaceUmaSummaryExport.SaveExcel(f, "戦歴の集計", condition, sections))
                   : OutputFileSave.Run(this, "戦歴の集計を保存", "CSV (*.csv)|*.csv", "Excel",
                        name + ".csv",
                        f => RaceUmaSummaryExport.SaveCsv(f, condition, sections));
        }
        // The save helpers return null when the user cancels, and then no status is shown.
        if (file != null)
            _main.SetStatus(file + " に保存しました");
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // Guards against columns the grid still has but the current set does not.
        if (e.Col >= _columns.Length)
            return;
        if (e.Row < _grid.FixedRows)
        {
            PaintHeader(e);
            return;
        }
        var style = GridColumns.CellStyleOf(_columns, e.Col);
        var total = e.Row == _grid.FixedRows;
        string text;
        if (_cross != null)
        {
            text = CrossText(e.Col, e.Row, ref style);
        }
        else
        {
            var data = total ? _summary.Total : e.Row - _grid.FixedRows - 1 < _rows.Count ? _rows[e.Row - _grid.FixedRows - 1] : null;
            // The totals row is blank while the summary has no runs, which also covers the empty
            // summary before loading.
            text = data != null && (data.Total > 0 || !total) ? SingleText(data, e.Col, ref style) : "";
        }
        // The totals row is drawn bold in both layouts.
        _grid.PaintCell(e, text, style with { Bold = style.Bold || total });
    }

    /// <summary>
    /// 見出しを描きます。2軸の着度数は上段に帯を描き、並び替えている列には色を付けます。
    /// </summary>
    private void PaintHeader(GridCellPaintArgs e)
    {
        var chaku = IsChaku;
        // The top header row in the chaku layout shows the band caption spanning that group.
        if (chaku && e.Row == 0)
        {
            var style = CellStyle.Aligned(HorizontalAlignment.Center) with
            {
                RightLine = Theme.GroupLineOnHeader
            };
            _grid.PaintCell(e, _chakuGroups[CrossChakuColumns.Group(e.Col) + 1].Caption, style);
            return;
        }
        var style2 = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
        // A vertical line closes each band, as CrossText does for data cells.
        if (chaku && CrossChakuColumns.IsGroupEnd(e.Col))
            style2.RightLine = Theme.GroupLineOnHeader;
        if (e.Col == _sortCol && _sortCol > 0)
            GridSortColors.Paint(ref style2, !_sortDescending);
        _grid.PaintCell(e, _columns[e.Col].Caption, style2);
    }

    /// <summary>
    /// 2軸の列番号から横の区分の位置を求めます（負は区分列・合計列）。
    /// </summary>
    private int CrossColumnIndex(int col) =>
        IsChaku ? CrossChakuColumns.Group(col) - 1 : col - 2;

    /// <summary>
    /// 2軸の指定列・行（_cross.Rows の位置）の集計。横の区分の外なら null。
    /// 区分列・合計列では、その行の合計を返します。
    /// </summary>
    private RaceUmaSummaryRow? CrossCellOf(int col, int r)
    {
        // Negative means the label or total column, so the row's own totals are returned.
        var ci = CrossColumnIndex(col);
        if (ci < 0)
            return _cross!.Rows[r];
        return ci >= _cross!.Columns.Count ? null : _cross.Cells[r][ci];
    }

    /// <summary>
    /// Used by export, which needs only the text.
    /// </summary>
    private string CrossText(int col, int row)
    {
        var style = default(CellStyle);
        return CrossText(col, row, ref style);
    }

    private string CrossText(int col, int row, ref CellStyle style)
    {
        var chaku = IsChaku;
        if (chaku && CrossChakuColumns.IsGroupEnd(col))
            style.RightLine = Theme.GroupLine;
        var total = row == _grid.FixedRows;
        var rv = row - _grid.FixedRows - 1;
        if (!total && rv >= _crossOrder.Count)
            return "";
        // The totals row uses -1, which is never used as an index below because every access
        // checks `total` first.
        var r = total ? -1 : _crossOrder[rv];
        if (col == 0) // 縦の区分の見出し
            return total ? "合計" : _cross!.Rows[r].Label;
        var ci = CrossColumnIndex(col);
        // Chooses the cell's data: total column and totals row give the grand total; total column
        // alone gives the row total; totals row alone gives the column total; otherwise the cell.
        // Past the last cross column it is null.
        RaceUmaSummaryRow? data = ci < 0 ? total ? _summary.Total : _cross!.Rows[r]
            : ci >= _cross!.Columns.Count ? null : total ? _cross.Columns[ci] : _cross.Cells[r][ci];
        // Cells with no runs are left blank instead of showing zeros or empty rates.
        if (data == null || data.Total == 0)
            return "";
        if (ci < 0)
            style.Bold = true; // 合計の列
        return chaku ? CrossChakuColumns.Text(data, CrossChakuColumns.Part(col))
            : MetricText(data, Metric.Name, ref style);
    }

    /// <summary>
    /// Invariant culture keeps digits fixed whatever the user's locale.
    /// </summary>
    private static string Count(int n) => n.ToString("0", CultureInfo.InvariantCulture);

    private static string Percent(double? v) => RateText.OfRatio(v);

    /// <summary>
    /// 2軸の値（出走数と各率）。
    /// </summary>
    private static string MetricText(RaceUmaSummaryRow r, string metric, ref CellStyle style)
    {
        // "連対率" and any other name, including "単回収", are formatted through SingleText. This makes
        // them use its rank and return coloring.
        switch (metric)
        {
            case "出走数": return Count(r.Total);
            case "勝率": return Percent(r.WinRatio);
            case "連対率": return SingleText(r, 7, ref style);
            case "複勝率": return Percent(r.FukushoRatio);
            default: return SingleText(r, 9, ref style);
        }
    }

    /// <summary>
    /// 1軸の列の文字（列の位置は SingleColumns と同じ）。
    /// </summary>
    private static string SingleText(RaceUmaSummaryRow r, int col, ref CellStyle style)
    {
        // The case numbers are SingleColumns indices. Column 11 and anything above it fall to the
        // default.
        switch (col)
        {
            case 0: return r.Label;
            case 1: return Count(r.Chaku1);
            case 2: return Count(r.Chaku2);
            case 3: return Count(r.Chaku3);
            case 4: return Count(r.Chakugai);
            case 5: return Count(r.Total);
            case 6: return Percent(r.WinRatio);
            case 7:
                // 連対率は Rank の色で塗る。
                if (r.RentaiRatio is { } rr)
                    CellColors.PaintRank(ref style, Rank.OfRentaiRatio(rr));
                return Percent(r.RentaiRatio);
            case 8: return Percent(r.FukushoRatio);
            case 9:
                // 単回収は回収率の色で塗る。
                CellColors.PaintReturn(ref style, r.TanshoReturn);
                return RateText.OfPercent(r.TanshoReturn);
            // An average with no value is shown as blank text, formatted with one decimal
            // otherwise.
            case 10: return r.AverageNinki is { } n ? PyMath.FormatFloat(n, 1) : "";
            default: return r.AverageChakujun is { } ch ? PyMath.FormatFloat(ch, 1) : "";
        }
    }
}
