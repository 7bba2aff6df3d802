/*
 * Lists every horse that carries a horse check mark, joined with its horse record and its last
 * run, and lets the user filter by status and name. Reload builds every row into _all. ApplyFilter
 * then filters and sorts those rows into _rows and resizes the grid. Painting, clicks and tooltips
 * read _rows through RowAt, which skips the two header rows: a group row and a caption row. The
 * order of _layout sets the column definitions, the group spans and the fixed columns, and it maps
 * a grid column index back to a Col. The constructor subscribes Reload to the check and data store
 * change events, and OnFormClosed removes those handlers.
 */
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>
/// チェックした馬を一覧にする.
/// 状態と馬名で絞り込める.
/// 列構成で分かる通りマークの詳細ではなく『過去の成績』が主眼で、馬を詳しくは馬情報を開く.
/// </summary>
public sealed class FormCheckUmaList : Form
{
    /// <summary>
    /// 一覧にする列.基本情報、前走の結果、チェックの順に並べる.
    ///
    /// 列を足しても並びはここだけで決まる。
    /// </summary>
    private enum Col
    {
        Name,
        SexAge,
        Status,
        Chokyoshi,
        F,
        LastDate,
        LastPlace,
        LastRaceNumber,
        LastRace,
        LastChakujun,
        CreatedAt,
        Comment,
    }

    /// <summary>
    /// Groups follow declaration order: Name to F give 基本, LastDate to LastChakujun give 前走, and
    /// CreatedAt and Comment give チェック. A new member is grouped by where it sits in the enum.
    /// </summary>
    private static string GroupOf(Col c) => c switch
    {
        <= Col.F => "基本",
        <= Col.LastChakujun => "前走",
        _ => "チェック",
    };

    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    private readonly FormMain _main;
    private readonly GridColumn[] _columns;
    private readonly (string Title, int Cols)[] _groups;
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 2 };
    private readonly ToolStripComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ToolStripTextBox _name = new() { ToolTipText = "馬名に含む馬のみ表示します" };
    private readonly ToolStripLabel _count = ToolBars.Status();
    /// <summary>
    /// Grid column i is _layout[i]. Every handler below indexes _layout with the grid column, so it
    /// must stay in step with _columns.
    /// </summary>
    private readonly Col[] _layout = Enum.GetValues<Col>();

    private readonly GridSortState<CheckUmaRow> _sort = new();
    /// <summary>
    /// _all is every built row, and _rows is the filtered and sorted view. A data row's index in
    /// _rows is the grid row minus FixedRows.
    /// </summary>
    private List<CheckUmaRow> _all = new();
    private List<CheckUmaRow> _rows = new();

    public FormCheckUmaList(FormMain main)
    {
        _main = main;
        Text = "チェック馬一覧";
        AppIcon.Apply(this);

        _columns = _layout.Select(ColumnOf).ToArray();
        GridColumns.Apply(_grid, _columns);
        // GroupBy keeps first-seen order, so this gives 基本 with 5 columns, 前走 with 5 and チェック with
        // 2. These match the contiguous column ranges.
        _groups = _layout.GroupBy(GroupOf).Select(g => (g.Key, g.Count())).ToArray();
        GridColumns.ApplyGroups(_grid, _groups);
        // Counts the 基本 and 前走 columns, which gives 10 fixed columns. Only the two チェック columns
        // scroll.
        _grid.FixedCols = _layout.Count(c => GroupOf(c) != "チェック");
        _grid.FixedColsAsHeader = false;
        // Only the header rows exist until Reload runs in OnLoad.
        _grid.RowCount = _grid.FixedRows;

        _grid.DrawCell += Grid_DrawCell;
        _grid.CellDoubleClicked += (c, r) => Open(c, r);
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            Open(_grid.CurrentCol, _grid.CurrentRow);
            e.Handled = true;
        };
        _grid.HeaderClicked += (col, row) =>
        {
            // Only the caption row sorts. Row 0 is the group header.
            if (row != 1 || col < 0 || col >= _layout.Length)
            {
                return;
            }

            // ApplyFilter applies the new sort, because _sort only takes effect when the rows are
            // rebuilt.
            _sort.Click(col, SortKeyOf(_layout[col]));
            ApplyFilter();
        };
        _grid.CellRightClicked += (col, row, location) =>
        {
            // Name and trainer cells with a non-empty code get the check menu. Last-run cells get
            // the race menu, but only when the row has a last run.
            var target = CheckTargetOf(col, row);
            if (target is { Code: not "" } check)
            {
                Checks.ShowMenu(_grid, location, check.Kind, check.Code, check.Name);
            }
            else if (col >= 0 && col < _layout.Length && _layout[col] is >= Col.LastDate and <= Col.LastChakujun
                && RowAt(row)?.LastRun is { } last)
            {
                RaceMenu.ShowRace(_main, _grid, location, last.RaceCode, last.Race);
            }
        };
        // The trainer column shows the trainer's check tooltip. The name and comment columns show
        // the horse mark's tooltip. Any other cell shows none.
        _grid.CellNoteToolTip = (col, row) =>
        {
            if (col >= 0 && col < _layout.Length && _layout[col] == Col.Chokyoshi)
            {
                return CheckTargetOf(col, row) is { } target ? Checks.ToolTipOf(target.Kind, target.Code) : null;
            }

            return col >= 0 && col < _layout.Length && _layout[col] is Col.Name or Col.Comment
                && RowAt(row) is { } r
                ? Checks.ToolTipOf(CheckKind.Uma, r.Mark.Code)
                : null;
        };

        // Item order matters: ApplyFilter treats index 1 as active only and index 2 as deleted
        // only.
        _status.Items.AddRange(["すべて", "現役", "抹消"]);
        _status.SelectedIndex = 0;
        _status.SelectedIndexChanged += (_, _) => ApplyFilter();
        _name.TextChanged += (_, _) => ApplyFilter();

        var bar = ToolBars.Create(this);
        bar.Items.AddRange(
        [
            ToolBars.Label("状態"), _status, new ToolStripSeparator(),
            ToolBars.Label("馬名"), _name, _count,
        ]);
        bar.Items.Add(ToolBars.ExportMenu(bar, "表示している一覧をファイルに保存します",
            ("Excel", true, () => Export(excel: true)), ("CSV", false, () => Export(excel: false))));

        Controls.Add(_grid);
        Controls.Add(bar);

        // マークを編集中の別窓（チェックを付ける）から飛んできても、ここに反映する
        _main.Services.Check.Changed += Reload;
        // データの取り込み後も反映する
        _main.Services.DataStore.Changed += Reload;
    }

    /// <summary>表示している一覧をファイルに保存する</summary>
    private void Export(bool excel)
    {
        // The file name is the form title plus today's date as yyyyMMdd. The grid is exported as
        // currently filtered and sorted.
        GridExport.Save(this, _main, excel, Text, [Text],
            $"{Text}_{DateTime.Today:yyyyMMdd}", (Text, _grid));
    }

    /// <summary>
    /// The LastPlace, LastRaceNumber and LastRace columns come from RaceHistoryColumns, so they
    /// match the race history columns.
    /// </summary>
    private static GridColumn ColumnOf(Col c) => c switch
    {
        Col.Name => new("馬名", ColWidth.Full(9)),
        Col.SexAge => new("性齢", ColWidth.Full(2), AlignCenter),
        Col.Status => new("状態", ColWidth.Full(2), AlignCenter),
        Col.Chokyoshi => new("調教師", ColWidth.Full(4)),
        Col.F => new("父", ColWidth.Full(9)),
        // 年・競馬場・レースは同じ【過去の成績】の列と揃える
        Col.LastDate => new("日付", ColWidth.DateLen, AlignCenter),
        Col.LastPlace => RaceHistoryColumns.Of(RaceHistoryCol.Place),
        Col.LastRaceNumber => RaceHistoryColumns.Of(RaceHistoryCol.RaceNumber),
        Col.LastRace => RaceHistoryColumns.Of(RaceHistoryCol.RaceName),
        Col.LastChakujun => new("着", ColWidth.Chakujun, AlignCenter),
        Col.CreatedAt => new("設定日", ColWidth.DateLen, AlignCenter),
        _ => new("コメント", ColWidth.Full(24)),
    };

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Reload runs before sizing so the grid has its rows. The width adds the grid, a vertical
        // scrollbar, the window border and a 4-pixel margin.
        Reload();
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth
            + (Width - ClientSize.Width) + 4);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Without these removals the services would keep calling Reload on a closed form.
        _main.Services.Check.Changed -= Reload;
        _main.Services.DataStore.Changed -= Reload;
        base.OnFormClosed(e);
    }

    private void Reload()
    {
        // Rebuilds from every horse mark, so marks added or removed elsewhere show up. The filter
        // and sort are then reapplied.
        _all = _main.Services.Uma.BuildCheckUmaRows(_main.Services.Check.GetAll(CheckKind.Uma));
        ApplyFilter();
    }

    /// <summary>
    /// Uses the horse record's name when it has one, and otherwise the name stored with the mark,
    /// for example when the horse has no record.
    /// </summary>
    private static string NameOf(CheckUmaRow r) => r.Uma?.Name is { Length: > 0 } name ? name : r.Mark.Name;

    private void ApplyFilter()
    {
        // The query and each candidate name are both normalized by ListName and then matched as an
        // ordinal substring. An empty query keeps every row.
        var name = NameText.ListName(_name.Text);
        _rows = _sort.Apply(_all.Where(r =>
        {
            // A row without a horse record counts as not deleted, so it stays under 現役 and is
            // hidden under 抹消.
            var deleted = r.Uma?.IsDeleted ?? false;
            if (_status.SelectedIndex == 1 && deleted)
            {
                return false;
            }
            if (_status.SelectedIndex == 2 && !deleted)
            {
                return false;
            }
            return name == "" || NameText.ListName(NameOf(r)).Contains(name, StringComparison.Ordinal);
        }).ToList());
        _grid.RowCount = _rows.Count + _grid.FixedRows;
        // Selection goes back to the first data row after every filter or sort change.
        _grid.SelectAt(0, _grid.FixedRows);
        _grid.Invalidate();
        _count.Text = $"{_rows.Count:0} 頭";
    }

    /// <summary>見ている行の馬だけ返す（明細じゃない行・絞り込みで消えた行は null）</summary>
    private CheckUmaRow? RowAt(int row)
    {
        // Grid row 2 maps to index 0. Header rows and rows past the end return null.
        var i = row - _grid.FixedRows;
        return i >= 0 && i < _rows.Count ? _rows[i] : null;
    }

    /// <summary>（列, 行）がチェックをつけられるセルならその対象。それ以外は null</summary>
    private (CheckKind Kind, string Code, string Name)? CheckTargetOf(int col, int row)
    {
        // Only the name column (horse mark) and the trainer column (when a horse record exists)
        // are check targets. The code may still be empty, and callers test for that.
        if (col < 0 || col >= _layout.Length || RowAt(row) is not { } r)
        {
            return null;
        }
        return _layout[col] switch
        {
            Col.Name => (CheckKind.Uma, r.Mark.Code, NameOf(r)),
            Col.Chokyoshi when r.Uma is not null => (CheckKind.Chokyoshi, r.Uma.ChokyoshiCode, r.Uma.ChokyoshiName),
            _ => null,
        };
    }

    /// <summary>日付と調教師は馬情報を開かない（日付は結果、調教師は調教師で開く）</summary>
    private void Open(int col, int row)
    {
        if (RowAt(row) is not { } r)
        {
            return;
        }
        // A column outside the layout is handled like the name column and opens the horse.
        switch (col >= 0 && col < _layout.Length ? _layout[col] : Col.Name)
        {
            case Col.Comment:
                Checks.Edit(this, CheckKind.Uma, r.Mark.Code, NameOf(r));
                break;
            // Without a last run, these columns fall to the default and open the horse.
            case Col.LastDate or Col.LastPlace or Col.LastRaceNumber or Col.LastRace or Col.LastChakujun
                when r.LastRun is { } run:
                _main.ShowEntries(run.RaceCode, "結果");
                break;
            // A missing horse record or an empty trainer code also falls to the default.
            case Col.Chokyoshi when r.Uma is { ChokyoshiCode: not "" } uma:
                _main.ShowChokyoshi(uma.ChokyoshiCode);
                break;
            default:
                _main.ShowUma(r.Mark.Code);
                break;
        }
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // Row 0 paints the group spans, and row 1 paints the captions with the sort marker. Grid
        // rows with no matching entry in _rows paint blank.
        if (e.Row == 0)
        {
            GridColumns.PaintGroupHeader(_grid, e, _groups);
            return;
        }
        if (e.Row == 1)
        {
            var head = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            _sort.PaintHeader(e.Col, ref head);
            _grid.PaintCell(e, _columns[e.Col].Caption, head);
            return;
        }

        var style = GridColumns.CellStyleOf(_columns, e.Col);
        var r = RowAt(e.Row);
        // The style is passed by reference so CellText can bold or color the cell.
        _grid.PaintCell(e, r == null ? "" : CellText(r, _layout[e.Col], ref style), style);
    }

    /// <summary>前走のレース名。名前がなければ条件を出す</summary>
    private static string RaceText(RaceUma? run)
        => run is { Race.RaceName: { Length: > 0 } name } ? name : run?.Race?.Joken.ToS() ?? "";

    private static string CellText(CheckUmaRow r, Col col, ref CellStyle style)
    {
        var u = r.Uma;
        // Deleted horses are dimmed first, so column-specific colors are applied on top.
        CellColors.PaintDim(ref style, u?.IsDeleted ?? false);
        switch (col)
        {
            case Col.Name:
                style.Bold = true;
                CellColors.PaintCheck(ref style, r.Mark);
                return NameOf(r);
            case Col.SexAge:
                return u?.SexAge ?? "";
            case Col.Status:
                // A row without a horse record shows a blank status rather than 現役.
                return u is null ? "" : u.IsDeleted ? "抹消" : "現役";
            case Col.Chokyoshi:
                if (u is not null)
                {
                    // The trainer cell takes the color of the trainer's own check, not the
                    // horse's.
                    CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Chokyoshi, u.ChokyoshiCode));
                }
                return u is null ? "" : NameText.ListName(u.ChokyoshiName);
            case Col.F:
                return u?.FName ?? "";
            case Col.LastDate:
                return r.LastRun is { } d ? RaceHistoryColumns.FormatDate(d.RaceCode.RaceDate) : "";
            case Col.LastPlace:
                return r.LastRun is { } pl ? RaceHistoryColumns.Text(RaceHistoryCol.Place, pl, ref style) : "";
            case Col.LastRaceNumber:
                return r.LastRun is { } n ? RaceHistoryColumns.Text(RaceHistoryCol.RaceNumber, n, ref style) : "";
            case Col.LastRace:
                return RaceText(r.LastRun);
            case Col.LastChakujun:
                return r.LastRun is { } c ? RaceHistoryColumns.Text(RaceHistoryCol.Chakujun, c, ref style) : "";
            case Col.CreatedAt:
                // Takes the first 10 characters and turns '-' into '/', so a value starting
                // "yyyy-MM-dd" shows as "yyyy/MM/dd". Shorter values show blank.
                return r.Mark.CreatedAt.Length >= 10 ? r.Mark.CreatedAt[..10].Replace('-', '/') : "";
            default:
                // コメントは行に収める
                return r.Mark.Comment.ReplaceLineEndings(" ");
        }
    }

    /// <summary>各列の並べ替え</summary>
    private IGridSortKey<CheckUmaRow> SortKeyOf(Col col) => col switch
    {
        Col.LastDate => GridSortKey<CheckUmaRow>.Desc(r => LastRunDate(r.LastRun)),
        Col.LastChakujun => GridSortKey<CheckUmaRow>.Asc(r => r.LastRun?.Chakujun.ToI is > 0 and { } i ? i : null),
        Col.LastRaceNumber => GridSortKey<CheckUmaRow>.Asc(r => r.LastRun?.RaceCode.RaceNumber is > 0 and { } rn ? rn : null),
        Col.CreatedAt => GridSortKey<CheckUmaRow>.Desc(r =>
            double.TryParse(r.Mark.CreatedAt.Replace("-", "").Replace(":", "").Replace(" ", ""),
                NumberStyles.None, CultureInfo.InvariantCulture, out var d) ? d : null),
        Col.Status => GridSortKey<CheckUmaRow>.Asc(r => r.Uma is null ? null : r.Uma.IsDeleted ? 1 : 0),
        _ => TextKey(col),
    };

    /// <summary>テキスト列の並べ替え。表示と同じ語で比較する</summary>
    private IGridSortKey<CheckUmaRow> TextKey(Col col)
        => GridSortKey<CheckUmaRow>.ByText(_all, r =>
        {
            // A throwaway style is used because only the text is compared, which keeps the sort
            // identical to what each cell displays.
            CellStyle style = default;
            return CellText(r, col, ref style);
        });

    /// <summary>前走の日付を数値にする。前走がないか数値にならなければ null</summary>
    internal static double? LastRunDate(RaceUma? run)
        => run != null && double.TryParse(run.RaceCode.RaceDate, NumberStyles.None,
            CultureInfo.InvariantCulture, out var d) ? d : null;
}
