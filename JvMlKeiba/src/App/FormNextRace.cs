/*
 * Shows, for every horse that ran in one race, how it did here next to how it did in its next
 * race, in a grid with a two-row header split into "このレース" and "次走" column groups. ShowRace
 * rebuilds the info strip, asks the Uma service for the rows and calls ApplyColumns. ApplyColumns
 * turns the stored hidden-column set into the visible layout and re-sorts the rows. Drawing,
 * sorting, export, tooltips and double-click all read cell text from CellText with the same
 * visible-layout index. The ◀ ▶ buttons swap the race in place, or bring forward a window that
 * already shows the target race.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// このレースに出走した各馬の「次走」の成績を一覧する。左が「このレース」の成績、右が「次走」の成績と RI差。
/// 次走が予定（まだ走っていない）のときは着順に「予定」と出し、結果の列は空にする。
///</summary>
public sealed class FormNextRace : Form
{
    private readonly FormMain _main;
    /// <summary>
    /// Replaced by NavigateTo when the user moves to another race, so RaceCode always follows the
    /// race on screen.
    /// </summary>
    private Denma _denma;
    public RaceCode RaceCode => _denma.RaceCode;

    private readonly ToolStrip _tool;
    // ◀ ▶（前後のレースへ送る）
    private readonly RaceNavButtons _raceNav;
    private readonly ToolStrip _band;
    /// <summary>
    /// Items this form put on the band, kept so the next ShowRace can remove and dispose exactly
    /// these.
    /// </summary>
    private readonly List<ToolStripItem> _bandInfo = [];
    /// <summary>
    /// Row 0 holds the group names and row 1 the column captions; data starts at row 2.
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 2 };

    /// <summary>常に出す列（馬名）。</summary>
    private const string AlwaysShown = "current." + nameof(RaceHistoryCol.UmaName);

    /// <summary>RI差（次走の RI − このレースの RI）。</summary>
    private static readonly Column RiDiff = new("next.RiDiff", true, null,
        new GridColumn("RI差", ColWidth.Numeric, HorizontalAlignment.Right));

    /// <summary>
    /// 表に出せる列（左から順に）。
    /// </summary>
    private static readonly FormNextRace.Column[] AllColumns =
    [
        Current(RaceHistoryCol.Chakujun),
        Current(RaceHistoryCol.Waku),
        Current(RaceHistoryCol.Umaban),
        Current(RaceHistoryCol.UmaName),
        Current(RaceHistoryCol.Ninki),
        Current(RaceHistoryCol.Kishu),
        Current(RaceHistoryCol.KishuRank),
        Current(RaceHistoryCol.Ri),

        Next(RaceHistoryCol.DaysSinceLastRace),
        Next(RaceHistoryCol.Date),
        Next(RaceHistoryCol.Place),
        Next(RaceHistoryCol.RaceNumber),
        Next(RaceHistoryCol.RaceName),
        Next(RaceHistoryCol.Jouken),
        Next(RaceHistoryCol.GradeJoukenChanged),
        Next(RaceHistoryCol.Course),
        Next(RaceHistoryCol.Tousu),
        Next(RaceHistoryCol.Ninki),
        Next(RaceHistoryCol.Chakujun),
        Next(RaceHistoryCol.Kishu),
        Next(RaceHistoryCol.KishuRank),
        Next(RaceHistoryCol.TimeDiff),
        Next(RaceHistoryCol.Ri),
        RiDiff,
        Next(RaceHistoryCol.AiteUmaName),
    ];

    /// <summary>列が何を出すか。</summary>
    private sealed record Column(string Name, bool IsNext, RaceHistoryCol? Col, GridColumn Grid);

    /// <summary>
    /// The "current." and "next." prefixes make column names unique across the two groups; these
    /// names are the keys stored in the hidden-column set.
    /// </summary>
    private static Column Current(RaceHistoryCol col) =>
        new("current." + col, false, col, RaceHistoryColumns.Of(col));

    private static Column Next(RaceHistoryCol col) =>
        new("next." + col, true, col, RaceHistoryColumns.Of(col));

    /// <summary>
    /// All rows for the race, unsorted; _rows is the sorted view that gets drawn and exported.
    /// </summary>
    private List<NextRaceRow> _all = [];
    private GridColumn[] _columns = [];
    /// <summary>
    /// Visible columns in display order; _columns holds each one's GridColumn at the same index,
    /// and grid column indexes address both.
    /// </summary>
    private Column[] _layout = [];
    private (string, int)[] _groups = [];
    private List<NextRaceRow> _rows = [];

    /// <summary>既定の並び＝このレースの着順。</summary>
    private static readonly GridSortKey<NextRaceRow> DefaultOrder = GridSortKey<NextRaceRow>.Asc(
            r => (double)(r.Current.Chakujun.ToI > 0 ? r.Current.Chakujun.ToI : 99));
    /// <summary>
    /// The default order applies when no column sort is chosen; a finish of zero or less maps to
    /// 99, so horses without a placing come after every real finish.
    /// </summary>
    private readonly GridSortState<NextRaceRow> _sort = new();

    /// <summary>列の出し分けの記録先キー（タブ「次走成績」）。</summary>
    private const string ColumnsKey = "next_race";

    /// <param name="denma">このレースの出馬表。</param>
    public FormNextRace(FormMain main, Denma denma)
    {
        _tool = ToolBars.Create(this);
        _band = ToolBars.Create(this);
        _main = main;
        _denma = denma;
        AppIcon.Apply(this);

        // Registers the default order before any rows exist, because ShowRace at the end of the
        // constructor already sorts through _sort.
        _sort.SetDefault(-1, DefaultOrder);

        _raceNav = new RaceNavButtons(_main, _tool, ToolBars.IconSize(_tool), NavigateTo);
        _tool.Items.AddRange(_raceNav.Items);
        _tool.Items.Add(ToolBars.ColumnsButton(_tool, "表に表示する列を選択します", ChooseVisibleColumns));
        _tool.Items.Add(ToolBars.ExportMenu(_tool, "次走成績をファイルに保存します",
            ("Excel", true, () => Export(true)), ("CSV", false, () => Export(false))));

        _grid.FixedColsAsHeader = false;
        _grid.DrawCell += Grid_DrawCell;
        // A header click re-sorts only the in-memory rows; nothing is fetched again.
        _grid.HeaderClicked += (c, r) =>
        {
            if (r != 1 || c < 0 || c >= _layout.Length) return; // 並べ替えは 2 段目（個別の見出し）だけ
            _sort.Click(c, SortKeyOf(_layout[c]));
            _rows = _sort.Apply(_all);
            _grid.Invalidate();
        };
        _grid.CellDoubleClicked += Open;
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            Open(_grid.CurrentCol, _grid.CurrentRow);
            e.Handled = true;
        };
        // A horse or jockey cell opens the check menu for that target; any other cell falls back
        // to the race menu of the row's next race, and rows with no next race show nothing.
        _grid.CellRightClicked += (c, r, location) =>
        {
            var target = CheckTargetAt(c, r);
            if (target is { } t && !string.IsNullOrEmpty(t.Code))
            {
                Checks.ShowMenu(_grid, location, t.Kind, t.Code, t.Name);
                return;
            }
            // 行の次走のレースのメニュー
            var next = RowAt(r)?.Next;
            if (next != null) RaceMenu.Show(_main, _grid, location, next.RaceCode, next.Race, "結果");
        };
        _grid.CellNoteToolTip = (c, r) =>
        {
            var t = CheckTargetAt(c, r);
            return t is { } target ? Checks.ToolTipOf(target.Kind, target.Code) : null;
        };
        // The handler is unhooked when the form closes, so the event no longer holds on to a
        // closed form or redraws it.
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
        FormClosed += (_, _) => ColumnVisibility.Changed -= OnColumnVisibilityChanged;
        Controls.Add(_grid);
        Controls.Add(_band);
        Controls.Add(_tool);
        // Runs last, once the grid handlers and tool items exist, because it fills the band and
        // the grid.
        ShowRace();
    }


    /// <summary>タイトル・情報帯を現在の <see cref="_denma"/> のレースに合わせて作り直す（◀ ▶ 遷移でも使う）。</summary>
    private void ShowRace()
    {
        var info = _denma.Race != null ? $"{RaceCode.ToDisplayWithDate()} {_denma.Race.RaceName}" : RaceCode.ToDisplayWithDate();
        Text = WindowTitle.Race("次走成績", RaceCode, _denma.Race);

        // 上の段：レースの情報
        _band.SuspendLayout();
        // Only items this form added are removed, so the strip's other items stay in place.
        foreach (var old in _bandInfo)
        {
            _band.Items.Remove(old);
            old.Dispose();
        }
        _bandInfo.Clear();
        // The first label is the race code with date, plus the race name when a Race is loaded.
        _bandInfo.Add(new ToolStripLabel(info) { Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) });
        _bandInfo.AddRange(RaceInfo(_denma.Race));
        var level = LevelInfo();
        if (level.Length > 0) _bandInfo.Add(new ToolStripLabel(level)
        {
            ToolTipText = "このレースのレースレベル（ELV＝出走馬の力・RLV＝結果。条件の基準との差）",
        });
        // Inserting at 0, 1, 2… puts the new items at the front in order, ahead of items already
        // on the strip.
        for (var i = 0; i < _bandInfo.Count; i++) _band.Items.Insert(i, _bandInfo[i]);
        _band.ResumeLayout();

        _raceNav.Reload(RaceCode);
        // Row data is rebuilt for the new _denma, and ApplyColumns then resets the sort and
        // redraws.
        _all = _main.Services.Uma.BuildNextRaces(_denma);
        ApplyColumns();
    }

    /// <summary>別のレースへ切り替える（◀ ▶）。そのレースの画面が既に開いていれば、それを前面に出す。</summary>
    private void NavigateTo(RaceCode target)
    {
        // Moving to the race already shown does nothing.
        if (target.Value == RaceCode.Value) return;

        // Another open FormNextRace that shows the target race is reused instead of loading the
        // race twice.
        var existing = _main.MdiChildren.OfType<FormNextRace>().FirstOrDefault(f => f != this && f.RaceCode.Value == target.Value);
        if (existing != null)
        {
            existing.Activate();
            return;
        }

        UseWaitCursor = true;
        // The finally clears the wait cursor even when building the race fails. _denma is only
        // replaced once Build returns.
        try
        {
            _denma = _main.Services.Denma.Build(target);
            // Clears the old selection, whose row positions mean nothing for the new race.
            _grid.ClearSelection();
            ShowRace();
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var borders = Width - ClientSize.Width;
        var bordersHeight = Height - ClientSize.Height;
        // Height allows the data rows plus three more: the two header rows and one spare. Max(…,
        // 1) matches the one blank row ApplyColumns keeps when there are no rows.
        _main.FitChild(this,
            _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + borders + 4,
            _tool.Height + _band.Height + _grid.RowHeight * (Math.Max(_rows.Count, 1) + 3)
                + SystemInformation.HorizontalScrollBarHeight + bordersHeight,
            true);
        ActiveControl = _grid;
    }

    /// <summary>列ごとの並べ替えのキー。</summary>
    private IGridSortKey<NextRaceRow> SortKeyOf(Column c)
    {
        // 数値の列は表示した文字を数として比べる（日付は / を除く）。それ以外は文字で比べる
        return c.Col switch
        {
            null or RaceHistoryCol.Date or RaceHistoryCol.Tousu or RaceHistoryCol.DaysSinceLastRace
                or RaceHistoryCol.Ri => GridSortKey<NextRaceRow>.Desc(r => Num(r)),
            RaceHistoryCol.Chakujun => GridSortKey<NextRaceRow>.Asc(r => ChakujunOf(r)),
            RaceHistoryCol.RaceNumber or RaceHistoryCol.Waku
                or RaceHistoryCol.Umaban or RaceHistoryCol.Ninki or RaceHistoryCol.TimeDiff
                => GridSortKey<NextRaceRow>.Asc(r => Num(r)),
            _ => TextKey(c),
        };

        // Gives the horse record a column reads: this race's record for current columns, the next
        // race's otherwise. A planned next race gives none for the finish column, since its finish
        // is not known yet.
        RaceUma? HorseOf(NextRaceRow r)
        {
            if (!c.IsNext) return r.Current;
            return r.IsPlanned && c.Col == RaceHistoryCol.Chakujun ? null : r.Next;
        }

        // The RI-difference column sorts on the raw difference. Other columns parse the shown text
        // with slashes removed, so a date compares as one number, and text that does not parse,
        // such as an empty cell or "予定", gives no value.
        double? Num(NextRaceRow r)
        {
            if (c.Col == null) return r.RiDiff;
            var style = default(CellStyle);
            return double.TryParse(CellText(c, r, ref style).Replace("/", ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }

        // Finishes of zero or less become no value, so only real placings compare as numbers.
        double? ChakujunOf(NextRaceRow r) =>
            HorseOf(r)?.Chakujun.ToI is int n && n > 0 ? n : null;
    }
    /// <summary>この列の表示文字による並べ替えのキー。</summary>
    private IGridSortKey<NextRaceRow> TextKey(Column c)
    {
        // The full row list is handed over along with the text of each row.
        return GridSortKey<NextRaceRow>.ByText(_all, r =>
        {
            var style = default(CellStyle);
            return CellText(c, r, ref style);
        });
    }

    /// <summary>情報帯に出す条件・コース・馬場・頭数。</summary>
    private ToolStripItem[] RaceInfo(Race? race)
    {
        // With no Race loaded, the band shows only the title label and the level.
        if (race == null) return [];
        var font = FontCache.Of(Font.FontFamily.Name, Font.SizeInPoints, FontStyle.Bold, GraphicsUnit.Point);
        var course = ToolBars.Host(Chip.Course(race, font));
        var tousu = race.ShussoOrTorokuTosu;
        var items = new List<ToolStripItem>
        {
            new ToolStripLabel(race.Joken.ToS()),
            course,
            new ToolStripLabel((race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba).ToS()),
        };
        // The field count is shown only when positive.
        if (tousu > 0) items.Add(new ToolStripLabel($"{tousu.ToString(CultureInfo.InvariantCulture)}頭"));
        // Labels whose text is empty are dropped. The course chip has no label text, so it is kept
        // by reference.
        return items
            .Where(i => i == course || !string.IsNullOrEmpty(i.Text)) // 値のない種類は出さない
            .ToArray();
    }
    /// <summary>このレースの ELV（出走馬の力）／RLV（結果）。出走前でも出る ELV を先に出す。非 JRA は空。</summary>
    private string LevelInfo()
    {
        // Levels are shown for JRA races only.
        if (!RaceCode.Place.IsJra) return "";
        // The level on the loaded Race is used first; only when it is missing is the level service
        // asked by race code.
        var level = _denma.Race?.Level ?? _main.Services.RaceLevel.GetByRaceCode(RaceCode);
        return level == null
            ? ""
            : string.Join("  ", new[] { Of("ELV", level.MemberLevel), Of("RLV", level.ResultLevel) }.Where(s => s != ""));

        // Each level is signed with one decimal. A missing one becomes "" and is filtered out
        // before joining, so with only ELV known the text reads just "ELV …" without an empty RLV
        // part.
        static string Of(string name, double? v) => v is { } x ? $"{name} {PyMath.FormatSigned(x, 1)}" : "";
    }

    /// <summary>列の出し分けの記録が変わったとき（このタブが記録先のとき）。</summary>
    private void OnColumnVisibilityChanged(string key)
    {
        if (key == ColumnsKey) ApplyColumns();
    }

    /// <summary>記録した出し分けの結果を描画列へ反映し、再取得せず再描画する（並べ替えはリセット）。</summary>
    private void ApplyColumns()
    {
        // Hidden names are compared ordinally, exactly as stored.
        var hidden = new HashSet<string>(ColumnVisibility.Hidden(ColumnsKey), StringComparer.Ordinal);
        // The horse-name column ignores the hidden set, so the layout never ends up empty.
        _layout = AllColumns.Where(c => c.Name == AlwaysShown || !hidden.Contains(c.Name)).ToArray();
        _columns = _layout.Select(c => c.Grid).ToArray();
        // 現在・次走の 2 段ヘッダ。分割線は「このレース」の右端とする
        var thisCount = _layout.Count(c => !c.IsNext);
        _groups = new (string, int)[] { ("このレース", thisCount), ("次走", _layout.Length - thisCount) }
            .Where(g => g.Item2 > 0).ToArray();
        _grid.FixedCols = thisCount;
        GridColumns.Apply(_grid, _columns);
        GridColumns.ApplyGroups(_grid, _groups);
        // The old sort refers to column indexes of the previous layout, so it is cleared before
        // re-sorting.
        _sort.Reset();

        _rows = _sort.Apply(_all);
        // At least one data row is kept after the two header rows, even when _rows is empty.
        _grid.RowCount = Math.Max(_rows.Count, 1) + _grid.FixedRows;
        _grid.Invalidate();
    }

    private void ChooseVisibleColumns()
    {
        // The choice tree offers every column except the horse name, split into the same two
        // groups as the header.
        var sections = new[]
        {
            new ColumnVisibility.Section(ColumnsKey, "次走成績",
            [
                new(null!, "このレース",
                    AllColumns.Where(c => !c.IsNext && c.Name != AlwaysShown).Select(Item).ToList()),
                new(null!, "次走", AllColumns.Where(c => c.IsNext).Select(Item).ToList()),
            ]),
        };
        ColumnVisibility.ChooseTree(this, null, sections, "馬名は常に表示します。");

        // RI差 is the only column without a RaceHistoryCol, so it gets its own label.
        static ColumnVisibility.Choice Item(Column c) => new(
            c.Name, c.Col is { } x ? RaceHistoryColumns.Label(x) : "RI差（次走の RI − このレースの RI）", null);
    }

    private NextRaceRow? RowAt(int row)
    {
        // Grid rows 0 and 1 are headers, so grid row 2 maps to _rows[0]; headers and rows past the
        // end give null.
        var index = row - _grid.FixedRows;
        return index < 0 || index >= _rows.Count ? null : _rows[index];
    }

    /// <summary>「このレース」と「次走」の境目（この列の右に線を引く）か。</summary>
    private bool IsBoundary(int col) =>
        col < _layout.Length - 1 && !_layout[col].IsNext && _layout[col + 1].IsNext;

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // Cells beyond the layout stay unpainted, which covers the moment between a layout change
        // and the next redraw.
        if (e.Col >= _layout.Length) return;
        var boundary = IsBoundary(e.Col);
        // Every cell in row 0 paints its group's name, each with a group line on the right.
        if (e.Row == 0)
        {
            var group = CellStyle.Aligned(HorizontalAlignment.Center);
            group.RightLine = Theme.GroupLineOnHeader;
            _grid.PaintCell(e, _layout[e.Col].IsNext ? "次走" : "このレース", group);
            return;
        }
        if (e.Row == 1)
        {
            // The caption row adds the sort mark and draws the group line only at the boundary
            // column.
            var header = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            if (boundary) header.RightLine = Theme.GroupLineOnHeader;
            _sort.PaintHeader(e.Col, ref header);
            _grid.PaintCell(e, _columns[e.Col].Caption, header);
            return;
        }
        var style = GridColumns.CellStyleOf(_columns, e.Col);
        var row = RowAt(e.Row);
        // The blank row kept for an empty table paints as empty text.
        var text = row != null ? CellText(_layout[e.Col], row, ref style) : "";
        if (boundary) style.RightLine = Theme.GroupLine;
        _grid.PaintCell(e, text, style);
    }

    /// <summary>セルの文字と書式。次走が無い・予定のとき、JRA の外のレースは薄く出す。</summary>
    private static string CellText(Column c, NextRaceRow row, ref CellStyle style)
    {
        // Current columns are always built by Current, which always sets Col, so the ! holds.
        if (!c.IsNext) return RaceHistoryColumns.Text(c.Col!.Value, row.Current, ref style, null);

        var next = row.Next;
        // With no next race, only the race-name column says "未出走", dimmed; every other next column
        // stays blank.
        if (next == null)
        {
            if (c.Col != RaceHistoryCol.RaceName) return "";
            CellColors.PaintDim(ref style, true);
            return "未出走";
        }
        // A null Col means the RI-difference column: a signed whole number, coloured by
        // PaintContribution, or blank when no difference exists.
        if (c.Col is not { } col)
        {
            if (row.RiDiff is not { } diff) return "";
            CellColors.PaintContribution(ref style, diff);
            return PyMath.FormatSigned(diff, 0);
        }
        // For a planned race the finish shows "予定" and the popularity, time, RI and rival columns
        // stay blank; the race details still show.
        if (row.IsPlanned)
        {
            if (col == RaceHistoryCol.Chakujun)
            {
                CellColors.PaintDim(ref style, true);
                return "予定";
            }
            if (col is RaceHistoryCol.Ninki or RaceHistoryCol.TimeDiff or RaceHistoryCol.Ri
                or RaceHistoryCol.AiteUmaName) return "";
        }
        if (next.RaceCode.Place.IsJra) return RaceHistoryColumns.Text(col, next, ref style, null);

        // For a non-JRA race the text is built with a copy of the style, so any colouring Text
        // applies is thrown away and the base style is only dimmed.
        var own = style;
        var text = RaceHistoryColumns.Text(col, next, ref own, null);
        CellColors.PaintDim(ref style, true);
        return text;
    }

    /// <summary>セルの詳細を開く。開けるものが無ければ次走のレースの結果を開く。</summary>
    private void Open(int col, int row)
    {
        var r = RowAt(row);
        if (r == null) return;
        // A column with a RaceHistoryCol first tries the detail link for that cell's horse; the
        // RI-difference column goes straight to the fallback.
        if (col >= 0 && col < _layout.Length && _layout[col].Col is { } c)
        {
            var uma = _layout[col].IsNext ? r.Next : r.Current;
            if (uma != null && SeisekiMasterLink.Open(_main, SeisekiMasterLink.Of(c, uma))) return;
        }
        var next = r.Next;
        // When no link opens, the next race's result opens; a row with no next race does nothing.
        if (next != null) _main.ShowEntries(next.RaceCode, "結果");
    }

    /// <summary>チェック（馬・騎手）の対象になるセルならその種類とコード・名前。</summary>
    private (CheckKind Kind, string Code, string Name)? CheckTargetAt(int col, int row)
    {
        if (col < 0 || col >= _layout.Length || RowAt(row) is not { } r) return null;
        var c = _layout[col];
        // The horse-name column targets this race's horse.
        if (c.Name == AlwaysShown) return Checks.UmaOf(r.Current);
        // Among the other columns, only jockey columns are check targets, for this race or the
        // next according to the column's group.
        if (c.Col != RaceHistoryCol.Kishu) return null;
        var uma = c.IsNext ? r.Next : r.Current;
        // A jockey with an empty code is not a target.
        return uma != null && uma.KishuCode != "" ? (CheckKind.Kishu, uma.KishuCode, uma.Kishu) : null;
    }

    private string ExportFileName => FileNames.Safe("次走成績_" + RaceCode.RaceDate + "_" + RaceCode.ToDisplay());

    private void Export(bool excel)
    {
        // The condition line is the window title with its leading "次走成績 " cut off.
        var condition = new List<string> { "次走成績", Text.Substring("次走成績 ".Length) };
        // The group row has a label only on the first column of each group. With three current and
        // two next columns it is "このレース", "", "", "次走", "".
        var groups = _layout
            .Select((c, i) => i == 0 || _layout[i - 1].IsNext != c.IsNext ? (c.IsNext ? "次走" : "このレース") : "")
            .ToList();
        var captions = _columns.Select(c => c.Caption).ToList();
        // Two header rows, then the rows in the order on screen, with only the visible columns;
        // the 2 passed to Table matches these header rows.
        var rows = new List<IReadOnlyList<string>> { groups, captions };
        rows.AddRange(_rows.Select(r => (IReadOnlyList<string>)_layout.Select(c =>
        {
            var style = default(CellStyle);
            return CellText(c, r, ref style);
        }).ToList()));
        var table = new TableExport.Table("次走成績", rows, 2, null, null);
        var saved = excel
            ? ExcelSave.Run(this, "次走成績を保存", ExportFileName + ".xlsx",
                file => TableExport.SaveExcel(file, condition, new[] { table }))
            : OutputFileSave.Run(this, "次走成績を保存", "CSV (*.csv)|*.csv", "Excel", ExportFileName + ".csv",
                file => TableExport.SaveCsv(file, condition, table), null);
        // The status line changes only when a path comes back from the save.
        if (saved != null) _main.SetStatus(saved + " に保存しました");
    }
}
