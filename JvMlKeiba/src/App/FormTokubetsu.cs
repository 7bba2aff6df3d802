/*
 * Shows today's special-registration races in an upper grid and the registered horses of the
 * chosen race in a lower grid with a two-row header. Reload fetches the races for DateTime.Today.
 * ApplyFilter rebuilds the upper rows for the current track filter, inserting a date-and-venue
 * heading row where needed, and picks a race to show. ShowRace asks the Tokubetsu service for
 * horse rows and keeps them in _baseRows; header clicks derive the drawn _rows from them through
 * _sort. Both grids draw through callbacks that map a display row to a list entry by subtracting
 * FixedRows. The constructor subscribes to the data-store and check-mark change events, and
 * OnFormClosed removes both handlers.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Dto;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 当日の特別登録レースと、選択したレースの登録馬一覧。
/// 上段は当日の特別登録レース一覧。下段は上段で選んだレースの登録馬一覧
/// （馬名・調教師・本賞金など、前走、RI・FI・LI・適性）。
/// </summary>
public sealed class FormTokubetsu : Form
{
    /// <summary>画面の固定列を切る境目の列。これより右の列は横スクロールさせる。</summary>
    private const Col LastBasicCol = Col.Honshoukin;

    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>馬一覧の列。</summary>
    private enum Col
    {
        /// <summary>
        /// Declaration order is both display order and grouping: _layout takes the values in this
        /// order, and GroupOf, Open, SortKeyOf and the right-click handler test ranges such as
        /// "&lt;= Col.Honshoukin" or "LastDate..LastChakujun".
        /// </summary>
        Name,
        Kigou,
        SexAge,
        Kinryo,
        Touzai,
        Chokyoshi,
        Koryu,
        Honshoukin,

        /// <summary>
        /// LastDate through LastKishu form the "前走" group. Only LastDate..LastChakujun open the
        /// last race; LastKishu opens the jockey instead.
        /// </summary>
        LastDate,
        LastPlace,
        LastRaceName,
        LastJouken,
        LastNinki,
        LastChakujun,
        LastKishu,

        /// <summary>
        /// Ri through Aptitude form the "指数" group. ColumnOf and CellText reach Aptitude through
        /// their default arms.
        /// </summary>
        Ri,
        Fi,
        Li,
        Aptitude,
    }

    /// <summary>特別登録レース一覧の列。</summary>
    private static readonly GridColumn[] RaceColumns =
    [
        new GridColumn("R", (ColWidth)2, AlignCenter),
        new GridColumn("レース名", ColWidth.Full(11), AlignLeft),
        new GridColumn("距離", ColWidth.Text("芝0000"), AlignCenter),
        new GridColumn("頭", (ColWidth)2, AlignCenter),
    ];

    private readonly FormMain _main;
    /// <summary>
    /// Built from _layout in the same order, so one column index addresses both _columns and
    /// _layout.
    /// </summary>
    private readonly GridColumn[] _columns;

    // トラックで絞るボタンは互いに一つしか押せないので排他、クリア用のボタンは要らない
    private TrackFilter _track = TrackFilter.All;
    /// <summary>
    /// Each toolbar button with its filter. ApplyFilter resets every Checked flag from _track,
    /// which keeps the buttons mutually exclusive.
    /// </summary>
    private readonly List<(ToolStripButton Button, TrackFilter Track)> _trackButtons = [];
    private readonly OddsGrid _raceGrid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    // ヘッダーを2段にする。最大情報列数が増えても上段で大まかに分類した見通しをここで守る
    private readonly OddsGrid _umaGrid = new() { Dock = DockStyle.Fill, FixedRows = 2 };
    /// <summary>
    /// Summary line for the shown race, placed above the horse grid. UseMnemonic is false so an
    /// '&amp;' in a race name is drawn as-is.
    /// </summary>
    private readonly Label _info = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        UseMnemonic = false,
        Padding = new Padding(8, 6, 8, 4),
        Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, 11, FontStyle.Bold),
    };
    private readonly SplitContainer _split = new()
    {
        Dock = DockStyle.Fill,
        FixedPanel = FixedPanel.Panel1,   // 横に並べた上段が読みやすい幅なので窓を広げても広がらない
    };
    /// <summary>対象のレース数。</summary>
    private readonly ToolStripLabel _count = ToolBars.Status();

    /// <summary>
    /// Enum.GetValues returns the values in ascending order (0..18), so display column i shows
    /// _layout[i].
    /// </summary>
    private readonly Col[] _layout = Enum.GetValues<Col>();

    /// <summary>
    /// Sort state of the horse grid. ShowRace resets it whenever a race is shown.
    /// </summary>
    private readonly GridSortState<TokubetsuUmaRow> _sort = new();

    // 一覧上段。キーを持つ行は日付とレース場の見出しで、レースの行はキーを持たない
    private List<TokubetsuRace> _races = [];
    /// <summary>
    /// Heading rows carry a Key and a null Race, and race rows carry a null Key. Example: two races
    /// on one day at one venue give three rows, a heading followed by the two races.
    /// </summary>
    private readonly List<(string? Key, TokubetsuRace? Race)> _raceRows = [];
    private TokubetsuRace? _race;
    /// <summary>
    /// _baseRows keeps the service order. _rows is what the grid draws: _baseRows itself after
    /// ShowRace, or the result of _sort.Apply after a header click.
    /// </summary>
    private List<TokubetsuUmaRow> _baseRows = [];
    private List<TokubetsuUmaRow> _rows = [];

    /// <summary>上段の見出しのグループと、それぞれの列数。</summary>
    private IReadOnlyList<(string, int)> Groups =>
        _layout.GroupBy(GroupOf).Select(g => (g.Key, g.Count())).ToList();

    public FormTokubetsu(FormMain main)
    {
        _main = main;
        Text = "特別登録";
        AppIcon.Apply(this);

        GridColumns.Apply(_raceGrid, RaceColumns);
        // Only the header row until ApplyFilter sets the real count.
        _raceGrid.RowCount = _raceGrid.FixedRows;
        _raceGrid.RowSelect = true;
        // 日付レース場の見出しは列を跨いだ一帯にする
        _raceGrid.BodySpan = (row, col) => RaceRowAt(row) is not (_, null) ? 1 : col == 0 ? RaceColumns.Length : 0;
        _raceGrid.DrawCell += RaceGrid_DrawCell;
        // Heading rows have no Race and are ignored. Clicking the race already shown does not
        // rebuild it, so its sort is kept.
        _raceGrid.SelectCell += (_, row) =>
        {
            var race = RaceRowAt(row)?.Race;
            if (race != null && !ReferenceEquals(race, _race)) ShowRace(race);
        };

        _columns = _layout.Select(ColumnOf).ToArray();
        GridColumns.Apply(_umaGrid, _columns);
        // Groups yields ("基本情報", 8), ("前走", 7), ("指数", 4). GroupBy keeps the order in which each
        // key first appears.
        GridColumns.ApplyGroups(_umaGrid, Groups);

        // Honshoukin is at index 7, so FixedCols is 8: the eight basic columns stay put while the
        // history and index columns scroll.
        _umaGrid.FixedCols = Array.IndexOf(_layout, LastBasicCol) + 1;
        _umaGrid.FixedColsAsHeader = false;
        _umaGrid.RowCount = _umaGrid.FixedRows;
        _umaGrid.DrawCell += UmaGrid_DrawCell;
        _umaGrid.CellDoubleClicked += Open;
        // Enter does what a double-click on the current cell does.
        _umaGrid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            Open(_umaGrid.CurrentCol, _umaGrid.CurrentRow);
            e.Handled = true;
        };
        _umaGrid.HeaderClicked += (col, row) =>
        {
            // Only the caption row (row 1) sorts. Row 0 shows group names and ignores clicks.
            if (row != 1 || col < 0 || col >= _layout.Length) return;
            _sort.Click(col, SortKeyOf(_layout[col]));
            // Sorting always starts from _baseRows, so each click reorders the service order
            // rather than the previous sort.
            _rows = _sort.Apply(_baseRows);
            _umaGrid.Invalidate();
        };
        // A markable cell (name, trainer, last jockey) gets the check-mark menu. Otherwise the
        // LastDate..LastChakujun cells of a horse with a last run get the race menu for that run.
        // All other cells do nothing.
        _umaGrid.CellRightClicked += (col, row, location) =>
        {
            if (CheckTargetOf(col, row) is { } target)
            {
                Checks.ShowMenu(_umaGrid, location, target.Kind, target.Code, target.Name);
                return;
            }
            if (col >= 0 && col < _layout.Length && _layout[col] is >= Col.LastDate and <= Col.LastChakujun
                && RowAt(row)?.LastRun is { } run)
            {
                RaceMenu.ShowRace(_main, _umaGrid, location, run.RaceCode, run.Race);
            }
        };
        // Tooltips appear only on cells CheckTargetOf accepts, the same cells that offer the
        // check-mark menu.
        _umaGrid.CellNoteToolTip = (col, row) => CheckTargetOf(col, row) is { } target
            ? Checks.ToolTipOf(target.Kind, target.Code) : null;

        _split.Panel1.Controls.Add(_raceGrid);
        // The Fill grid is added before the Top-docked label, so WinForms docks the label first
        // and the grid fills what remains below it.
        _split.Panel2.Controls.Add(_umaGrid);
        _split.Panel2.Controls.Add(_info);
        Controls.Add(_split);
        Controls.Add(BuildToolbar());

        // Both handlers must be removed in OnFormClosed; otherwise the services keep calling into
        // the closed form.
        _main.Services.DataStore.Changed += Reload;
        _main.Services.Check.Changed += RepaintUmas;
    }

    private ToolStrip BuildToolbar()
    {
        var bar = ToolBars.Create(this);

        bar.Items.Add(ToolBars.Label("トラック"));
        foreach (var (text, filter) in new (string, TrackFilter)[]
        {
            ("すべて", TrackFilter.All),
            ("芝", TrackFilter.Shiba),
            ("ダート", TrackFilter.Dirt),
        })
        {
            // The initial Checked state follows _track, which starts as All.
            var button = new ToolStripButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text, Checked = filter == _track };
            // ApplyFilter also updates the check marks, so after this click only this button stays
            // checked.
            button.Click += (_, _) => { _track = filter; ApplyFilter(); };
            _trackButtons.Add((button, filter));
            bar.Items.Add(button);
        }

        bar.Items.Add(_count);

        bar.Items.Add(ToolBars.ExportMenu(bar, "選択中のレースの登録馬をファイルに保存します",
            ("Excel", true, () => Export(excel: true)), ("CSV", false, () => Export(excel: false))));
        return bar;
    }

    /// <summary>選択中のレースの登録馬をExcelかCSVへ出す。レース名も出して何のレースか判るようにする。</summary>
    private void Export(bool excel)
    {
        // Export needs a shown race. With none, only the status text is set.
        if (_race == null)
        {
            _main.SetStatus("出力する表がありません");
            return;
        }
        var code = _race.Race.RaceCode;
        // The title and the _info summary become the leading lines. The file name combines race
        // date, displayed code and race name.
        GridExport.Save(this, _main, excel, Text, [Text, _info.Text], $"特別登録_{code.RaceDate}_{code.ToDisplay()}_{_race.Race.RaceName}",
            (Text, _umaGrid));
    }

    /// <summary>列の属するグループ名。</summary>
    private static string GroupOf(Col c) => c switch
    {
        <= Col.Honshoukin => "基本情報",
        <= Col.LastKishu => "前走",
        _ => "指数",
    };

    /// <summary>
    /// Returns one column definition per Col. The four history columns reuse the shared
    /// RaceHistoryColumns definitions so they match other history tables.
    /// </summary>
    private static GridColumn ColumnOf(Col c) => c switch
    {
        Col.Name => new GridColumn("馬名", ColWidth.Full(9), AlignLeft),
        Col.Kigou => new GridColumn("記", ColWidth.Full(2), AlignCenter),
        Col.SexAge => new GridColumn("性齢", ColWidth.Full(2), AlignCenter),
        Col.Kinryo => new GridColumn("斤量", (ColWidth)4, AlignRight),
        Col.Touzai => new GridColumn("所属", ColWidth.Full(1), AlignCenter),
        Col.Chokyoshi => new GridColumn("調教師", ColWidth.Full(4), AlignLeft),
        Col.Koryu => new GridColumn("交流", ColWidth.Full(2), AlignCenter),
        Col.Honshoukin => new GridColumn("本賞金", ColWidth.Text("000,000"), AlignRight),
        Col.LastDate => new GridColumn("日付", (ColWidth)10, AlignCenter),
        Col.LastPlace => new GridColumn("場", ColWidth.Full(2), AlignCenter),
        Col.LastRaceName => RaceHistoryColumns.Of(RaceHistoryCol.RaceName),
        Col.LastJouken => RaceHistoryColumns.Of(RaceHistoryCol.Jouken),
        Col.LastNinki => RaceHistoryColumns.Of(RaceHistoryCol.Ninki),
        Col.LastChakujun => RaceHistoryColumns.Of(RaceHistoryCol.Chakujun),
        Col.LastKishu => new GridColumn("騎手", ColWidth.Full(4), AlignLeft),
        Col.Ri => new GridColumn("RI力", (ColWidth)5, AlignRight),
        Col.Fi => new GridColumn("FI", (ColWidth)5, AlignRight),
        Col.Li => new GridColumn("LI", (ColWidth)5, AlignRight),
        _ => new GridColumn("適性", (ColWidth)5, AlignRight),
    };

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The width is race grid + scroll bar + 4 + splitter + horse grid + scroll bar + window
        // border + 8, so both grids fit side by side. The height is unbounded (int.MaxValue).
        var onLeft = _raceGrid.GetGridWidth();
        _main.FitChild(this, onLeft + SystemInformation.VerticalScrollBarWidth + 4
            + _split.SplitterWidth + _umaGrid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth
            + (Width - ClientSize.Width) + 8, int.MaxValue);
        // Data is first loaded here, after the window has been sized.
        Reload();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // 上段を表の実幅へ置き、窓を広げた分は下段へ回す
        _split.SplitterDistance = _raceGrid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + 4;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Mirrors the subscriptions made in the constructor.
        _main.Services.DataStore.Changed -= Reload;
        _main.Services.Check.Changed -= RepaintUmas;
        base.OnFormClosed(e);
    }

    /// <summary>印を付け外ししたとき、いま見ている一覧を描き直す。</summary>
    private void RepaintUmas() => _umaGrid.Invalidate();

    /// <summary>撮影用に、登録馬一覧の1行目の馬と2行目の調教師へ印を付ける。</summary>
    internal void MarkForShot()
    {
        // Runs only when a screenshot folder is configured and at least two horses are listed. It
        // uses _rows, so after a sort it marks the rows now on top.
        if (AppConfig.ScreenshotDir == null || _rows.Count < 2) return;
        var first = _rows[0];
        _main.Services.Check.Save(new CheckMark
        {
            Kind = CheckKind.Uma,
            Code = first.Entry.UmaCode,
            Name = first.Entry.UmaName,
            Color = KeitoColors.PastelPalette[2],
            Comment = "",
        });
        // 同じレースの別行は厩舎の印として目立たせる
        var second = _rows[1];
        _main.Services.Check.Save(new CheckMark
        {
            Kind = CheckKind.Chokyoshi,
            Code = second.Entry.ChokyoshiCode,
            Name = second.Entry.Chokyoshi,
            Color = KeitoColors.PastelPalette[2],
            Comment = "",
        });
    }

    private void Reload()
    {
        // The date is always today. The handler runs on every data-store change, and ApplyFilter
        // keeps the current race when it is still present.
        _races = _main.Services.Tokubetsu.GetRaces(DateTime.Today);
        ApplyFilter();
    }

    /// <summary>トラックで絞って一覧を作る。選んでいたレースが残っていれば選択を引き継ぐ。</summary>
    private void ApplyFilter()
    {
        foreach (var (button, filter) in _trackButtons)
            button.Checked = filter == _track;

        // The race is remembered by code value, because reloaded race objects replace the old ones
        // and a reference match would fail.
        var previous = _race?.Race.RaceCode.Value;
        _raceRows.Clear();
        string? day = null;
        foreach (var race in _races.Where(r => _track switch
        {
            TrackFilter.Shiba => r.Race.Track.IsShiba,
            TrackFilter.Dirt => r.Race.Track.IsDirt,
            _ => true,
        }))
        {
            var code = race.Race.RaceCode;
            var key = $"{RaceHistoryColumns.FormatDate(code.RaceDate)} {code.Place.ToS()}";
            // A heading is added whenever the date-venue key differs from the previous race's key.
            // Races of one day and venue share a heading only when they arrive next to each other.
            if (key != day) _raceRows.Add((day = key, null));
            _raceRows.Add((null, race));
        }

        // No races and no data at all gives the setup hint. No races but some data gives the
        // wait-for-update text. Races that the filter removes entirely give the no-match text.
        var emptyText = _races.Count == 0
            ? _main.Services.DataVolume.IsEmpty()
                ? "データがありません。[データ] - [セットアップ] でJRA-VANデータを取得してください"
                : "特別登録のデータがありません（差分取得で届きます）"
            : "条件に一致するレースがありません";
        _raceGrid.EmptyText = emptyText;
        _umaGrid.EmptyText = emptyText;

        _raceGrid.RowCount = _raceGrid.FixedRows + _raceRows.Count;
        // Counts race rows only; heading rows are excluded.
        _count.Text = $"{_raceRows.Count(r => r.Race != null)} レース";
        _raceGrid.Invalidate();

        var index = _raceRows.FindIndex(r => r.Race != null && r.Race.Race.RaceCode.Value == previous);
        // If the earlier race is gone, the first race row is chosen; with no race row, both grids
        // fall back to their empty text.
        if (index < 0) index = _raceRows.FindIndex(r => r.Race != null);
        _race = null;
        if (index < 0)
        {
            ShowRace(null);
            return;
        }
        // Display row = FixedRows + list index, so _raceRows[0] sits on grid row 1.
        _raceGrid.SelectAt(0, _raceGrid.FixedRows + index);
        ShowRace(_raceRows[index].Race);
    }

    private void ShowRace(TokubetsuRace? race)
    {
        _race = race;
        // Each race starts unsorted, in the order the service builds.
        _sort.Reset();
        if (race == null)
        {
            _info.Text = _races.Count == 0
                ? "特別登録のデータがありません（差分取得で届きます）"
                : "条件に一致するレースがありません";
            _baseRows = [];
        }
        else
        {
            var r = race.Race;
            // The creation date appears only when MakeDate has exactly eight characters.
            var created = race.MakeDate.Length == 8 ? $"データ作成 {RaceHistoryColumns.FormatDate(race.MakeDate)}" : "";
            // Parts are joined with two spaces. Empty parts (no handicap note, no creation date)
            // are dropped first, so no double gaps appear.
            _info.Text = string.Join("  ", new[]
            {
                $"{RaceHistoryColumns.FormatDate(r.RaceCode.RaceDate)} {r.RaceCode.Place.ToS()}{r.RaceCode.RaceNumber}R {r.RaceNameFull}",
                CourseText(r),
                r.Joken.ToS(),
                r.Juryo.ToS(),
                $"登録{race.TorokuTosu}頭",
                race.IsHandicapUnannounced ? "ハンデ未発表" : "",
                created,
            }.Where(s => s != ""));
            // The horse rows come from the Tokubetsu service and are kept as the unsorted base.
            _baseRows = _main.Services.Tokubetsu.BuildUmaRows(race);
        }
        _rows = _baseRows;
        _umaGrid.RowCount = _umaGrid.FixedRows + _rows.Count;
        // Clears the selection left over from the previous race.
        _umaGrid.ClearSelection();
        _umaGrid.Invalidate();
    }

    /// <summary>芝/ダ/障と距離を一枚にまとめた文字列。</summary>
    private static string CourseText(Race r) =>
        (r.Track.IsShiba ? "芝" : r.Track.IsDirt ? "ダ" : "障")
        + (r.Kyori.HasValue ? r.Kyori.ToI.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>トラックの色で塗り、芝ダ障を文字でも残す。</summary>
    private static string PaintedCourse(Race r, ref CellStyle style)
    {
        // Colors the style by track through the ref parameter and returns the text. Example: turf
        // with Kyori 1600 gives "芝1600"; a course that is neither turf nor dirt shows "障".
        style.PaintTrack(r.Track);
        return CourseText(r);
    }

    /// <summary>画面の表示行から特別登録一覧の行へ。固定行と空行は無い。</summary>
    private (string? Key, TokubetsuRace? Race)? RaceRowAt(int row)
    {
        // With FixedRows = 1, row 0 gives index -1 and returns null, and row 3 gives _raceRows[2].
        var index = row - _raceGrid.FixedRows;
        return index < 0 || index >= _raceRows.Count ? null : _raceRows[index];
    }

    private TokubetsuUmaRow? RowAt(int row)
    {
        // FixedRows is 2 here, so display row 2 is _rows[0].
        var index = row - _umaGrid.FixedRows;
        return index < 0 || index >= _rows.Count ? null : _rows[index];
    }

    private void RaceGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            _raceGrid.PaintCell(e, RaceColumns[e.Col].Caption, CellStyle.Aligned(RaceColumns[e.Col].HeaderAlign));
            return;
        }

        var style = GridColumns.CellStyleOf(RaceColumns, e.Col);
        // Rows past the list are painted blank.
        if (RaceRowAt(e.Row) is not { } item)
        {
            _raceGrid.PaintCell(e, "", style);
            return;
        }
        var (day, race) = item;
        // Heading row: day is not null here, because heading rows always carry their key.
        if (race == null)
        {
            // 日付とレース場の見出しは列を跨いで描かれている
            style.Align = AlignLeft;
            style.Bold = true;
            _raceGrid.PaintCell(e, day!, style);
            return;
        }

        var r = race.Race;
        var text = e.Col switch
        {
            0 => r.RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture),
            1 => r.RaceName + (r.Joken.GradeName is "" or "特別" ? "" : " " + r.Joken.GradeName),
            2 => PaintedCourse(r, ref style),
            _ => race.TorokuTosu.ToString(CultureInfo.InvariantCulture),
        };
        _raceGrid.PaintCell(e, text, style);
    }

    private void UmaGrid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            var groupStyle = CellStyle.Aligned(AlignCenter);
            // Every cell of the basic group gets the header divider on its right in the group row.
            if (GroupOf(_layout[e.Col]) == GroupOf(LastBasicCol))
                groupStyle.RightLine = Theme.GroupLineOnHeader;
            _umaGrid.PaintCell(e, GroupOf(_layout[e.Col]), groupStyle);
            return;
        }
        if (e.Row == 1)
        {
            var labelStyle = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            _sort.PaintHeader(e.Col, ref labelStyle);
            // In the caption row, only the Honshoukin column gets the divider, matching the edge
            // of the fixed columns.
            if (_layout[e.Col] == LastBasicCol)
                labelStyle.RightLine = Theme.GroupLineOnHeader;
            _umaGrid.PaintCell(e, _columns[e.Col].Caption, labelStyle);
            return;
        }
        var style = GridColumns.CellStyleOf(_columns, e.Col);
        // Body cells repeat that divider on the last fixed column.
        if (_layout[e.Col] == LastBasicCol)
            style.RightLine = Theme.GroupLine;
        var row = RowAt(e.Row);
        _umaGrid.PaintCell(e, row == null ? "" : CellText(row, _layout[e.Col], ref style), style);
    }

    /// <summary>
    /// TextKey also calls this with a throwaway style, so text sorting uses exactly the displayed
    /// strings.
    /// </summary>
    private static string CellText(TokubetsuUmaRow r, Col col, ref CellStyle style)
    {
        var entry = r.Entry;
        switch (col)
        {
            case Col.Name:
                style.Bold = true;
                // The name is bold and tinted with the horse's check mark, if any.
                style.PaintCheck(Checks.Find(CheckKind.Uma, entry.UmaCode));
                return entry.UmaName;
            case Col.Kigou:
                return entry.UmaKigou.ToS();
            case Col.SexAge:
                // A null age concatenates as an empty string, leaving only the sex.
                return entry.Sex.ToS() + r.Barei?.ToString(CultureInfo.InvariantCulture);
            case Col.Kinryo:
                return entry.Kinryo.ToS();
            case Col.Touzai:
                return entry.Touzai.ToS();
            case Col.Chokyoshi:
                style.PaintCheck(Checks.Find(CheckKind.Chokyoshi, entry.ChokyoshiCode));
                return entry.Chokyoshi;
            case Col.Koryu:
                return entry.Koryu;
            case Col.Honshoukin:
                // Blank when the row has no Uma record.
                return r.Uma?.HonshoukinHeichi.ToS() ?? "";
            case Col.LastDate:
                return r.LastRun == null ? "" : RaceHistoryColumns.FormatDate(r.LastRun.RaceCode.RaceDate);
            case Col.LastPlace:
                return r.LastRun?.RaceCode.Place.ToS() ?? "";
            case Col.LastRaceName:
                return LastRunText(r, RaceHistoryCol.RaceName, ref style);
            case Col.LastJouken:
                return LastRunText(r, RaceHistoryCol.Jouken, ref style);
            case Col.LastNinki:
                return LastRunText(r, RaceHistoryCol.Ninki, ref style);
            case Col.LastChakujun:
                return LastRunText(r, RaceHistoryCol.Chakujun, ref style);
            case Col.LastKishu:
                // The jockey tint applies only when a last run exists.
                if (r.LastRun != null)
                    style.PaintCheck(Checks.Find(CheckKind.Kishu, r.LastRun.KishuCode));
                return r.LastRun?.Kishu ?? "";
            case Col.Ri:
                return Ability(RiKind.Ri, r.RiAbility, ref style);
            case Col.Fi:
                return Ability(RiKind.Fi, r.FiAbility, ref style);
            case Col.Li:
                return Ability(RiKind.Li, r.LiAbility, ref style);
            default:
                // Aptitude is shown with one decimal, or blank when missing.
                return Value(r.Aptitude);
        }
    }

    /// <summary>前走の履歴列は、RaceHistoryColumnsと同じ規則で出す。</summary>
    private static string LastRunText(TokubetsuUmaRow r, RaceHistoryCol col, ref CellStyle style)
        => r.LastRun == null ? "" : RaceHistoryColumns.Text(col, r.LastRun, ref style);

    /// <summary>値を小数1桁で出す。値が無ければ空欄。</summary>
    private static string Value(double? v) => v.HasValue ? PyMath.FormatFloat(v, 1) : "";

    /// <summary>RI・FI・LIを、指数ごとの色で塗って出す。</summary>
    private static string Ability(RiKind kind, double? v, ref CellStyle style) =>
        style.IndexText(v, 1, x => JvMlKeiba.Domain.IndexColor.Ri(kind, x));

    /// <summary>
    /// All also keeps races that are neither turf nor dirt. Shiba and Dirt test Track.IsShiba and
    /// Track.IsDirt.
    /// </summary>
    private enum TrackFilter { All, Shiba, Dirt }

    /// <summary>
    /// The horse name is always a target. The trainer and the last jockey count only with a
    /// non-empty code, so blank cells get neither menu nor tooltip.
    /// </summary>
    private (CheckKind Kind, string Code, string Name)? CheckTargetOf(int col, int row)
    {
        if (col < 0 || col >= _layout.Length || RowAt(row) is not { } r) return null;
        return _layout[col] switch
        {
            Col.Name => (CheckKind.Uma, r.Entry.UmaCode, r.Entry.UmaName),
            Col.Chokyoshi when r.Entry.ChokyoshiCode != "" => (CheckKind.Chokyoshi, r.Entry.ChokyoshiCode, r.Entry.Chokyoshi),
            Col.LastKishu when r.LastRun is { KishuCode: not "" } run => (CheckKind.Kishu, run.KishuCode, run.Kishu),
            _ => null,
        };
    }

    /// <summary>
    /// A column outside the layout falls back to Name. Cases whose guard fails, such as a history
    /// cell without a last run, also reach the default and open the horse.
    /// </summary>
    private void Open(int col, int row)
    {
        if (RowAt(row) is not { } r) return;
        switch (col >= 0 && col < _layout.Length ? _layout[col] : Col.Name)
        {
            case >= Col.LastDate and <= Col.LastChakujun when r.LastRun != null:
                _main.ShowEntries(r.LastRun.RaceCode, "結果");
                break;
            case Col.LastKishu when r.LastRun is { KishuCode: not "" } run:
                _main.ShowKishu(run.KishuCode);
                break;
            case Col.Chokyoshi when r.Entry.ChokyoshiCode != "":
                _main.ShowChokyoshi(r.Entry.ChokyoshiCode);
                break;
            default:
                _main.ShowUma(r.Entry.UmaCode);
                break;
        }
    }

    /// <summary>指定列の並べ替え基準。数値の列は数値で並べ、値の無い行は末尾へ送る。他の列は表示文字で並べる。</summary>
    private IGridSortKey<TokubetsuUmaRow> SortKeyOf(Col col) => col switch
    {
        Col.Kinryo => GridSortKey<TokubetsuUmaRow>.Desc(r => r.Entry.Kinryo.HasValue ? r.Entry.Kinryo.ToF : null),
        Col.Honshoukin => GridSortKey<TokubetsuUmaRow>.Desc(r => r.Uma == null ? (double?)null : r.Uma.HonshoukinHeichi.ToI),
        // 日付はyyyyMMddなので数値で並べる
        Col.LastDate => GridSortKey<TokubetsuUmaRow>.Desc(r => DateValue(r.LastRun)),
        Col.LastNinki => GridSortKey<TokubetsuUmaRow>.Asc(r => r.LastRun?.Ninki.ToI is > 0 and var n ? (double?)n : null),
        Col.LastChakujun => GridSortKey<TokubetsuUmaRow>.Asc(r => r.LastRun?.Chakujun.ToI is > 0 and var n ? (double?)n : null),
        Col.Ri => GridSortKey<TokubetsuUmaRow>.Desc(r => r.RiAbility),
        Col.Fi => GridSortKey<TokubetsuUmaRow>.Desc(r => r.FiAbility),
        Col.Li => GridSortKey<TokubetsuUmaRow>.Desc(r => r.LiAbility),
        Col.Aptitude => GridSortKey<TokubetsuUmaRow>.Desc(r => r.Aptitude),
        _ => TextKey(col),
    };

    /// <summary>文字を画面で出す値にして並べる。</summary>
    private IGridSortKey<TokubetsuUmaRow> TextKey(Col col)
        => GridSortKey<TokubetsuUmaRow>.ByText(_rows, r =>
        {
            // CellText writes colors into the style; here only the returned text is used.
            var style = default(CellStyle);
            return CellText(r, col, ref style);
        });

    /// <summary>前走の日付を数値にする。前走が無いか数字でなければ空。</summary>
    internal static double? DateValue(RaceUma? run)
        => run != null && double.TryParse(run.RaceCode.RaceDate, NumberStyles.None, CultureInfo.InvariantCulture, out var d) ? d : null;

}
