/*
 * Builds a tab control of six grid pages that all show the same list of race results, one race per
 * row. Each page's full column list is the shared race-condition columns followed by page-specific
 * column groups. A per-page Map turns visible column indexes back into full-list indexes, and the
 * page's text callback gets indexes with the race columns subtracted. Setting Rows resizes every
 * grid, and drawing, Excel export, double-click and right-click all go through Map and CellText.
 * Column-visibility and race-comment events are subscribed in the constructor and removed when
 * Tabs is disposed.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using static JvMlKeiba.Services.TableExport;
using static JvMlKeiba.Domain.Analytics.PyMath;

namespace JvMlKeiba.App;

/// <summary>メインのレース結果タブを作る。行はレースごと。ページは成績／血統／タイム／払戻／レースレベル／コメントの6ページ（ページタブで切り替え）。Excel出力・列の表示設定も各ページが対象。</summary>
public sealed class RaceResultTabs
{
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>タイムページのラップタイムの列数。</summary>
    private const int LapCols = 18;

    /// <summary>払戻表1ブロックの列数（組／配当／人気）。</summary>
    private const int HaraimodoshiItemCols = 3;

    /// <summary>コメントページでのコメント列の位置（マークの次）。</summary>
    private const int CommentCol = 1;

    /// <summary>コメント列の幅を測るときの最大字数。</summary>
    private const int CommentMaxChars = 200;

    private readonly FormMain _main;
    /// <summary>
    /// When true, date and place columns come before the race columns, and RaceText shifts its
    /// index by DateColumns.Length so the rest line up with BaseRaceColumns.
    /// </summary>
    private readonly bool _withDate;
    /// <summary>
    /// When null, column settings are off: ChooseVisible does nothing and ApplyColumns treats no
    /// column as hidden.
    /// </summary>
    private readonly string? _columnsKey;

    /// <summary>レース条件の列（日付・場（withDate時）／R／発走／レース名／種別／条件／記号／重量／距離／天気／馬場／頭／タイム／同着）。</summary>
    private readonly GridColumn[] _raceColumns;

    /// <summary>
    /// Stays null until the comment page is added, so ApplyColumns calls made while building pages
    /// skip the comment-width fitting.
    /// </summary>
    private readonly Page? _commentPage;
    private readonly List<Page> _pages = [];
    /// <summary>
    /// Shared by all pages; data row i is drawn at grid row i + FixedRows.
    /// </summary>
    private IReadOnlyList<RaceResult> _rows = [];

    public PageTabControl Tabs { get; } = new() { Dock = DockStyle.Fill };

    public RaceResultTabs(FormMain main, bool withDate, string? columnsKey = null)
    {
        _main = main;
        _withDate = withDate;
        _columnsKey = columnsKey;
        // The result is 15 columns with dates (2 + 13) or 13 without; page items are numbered from
        // the end of this array.
        _raceColumns = [.. (withDate ? DateColumns : []), .. BaseRaceColumns];

        // Five columns per place and three places give item columns 0–14; cancelledCol becomes
        // Math.Min(1, 4) = 1, so "中止" appears under the first-place horse name.
        AddPage("成績", "seiseki",
        [
            new("番", (ColWidth)2, AlignCenter),
            new("馬名", ColWidth.Full(9), AlignLeft),
            new("人", (ColWidth)2, AlignCenter),
            new("騎手", ColWidth.Full(4), AlignLeft),
            new("R", (ColWidth)1, AlignCenter),
        ],
        SeisekiText, SeisekiLink);
        // 馬名・騎手のセルはチェックの対象。
        _pages[^1].CheckTarget = (r, col) => col / 5 >= r.Top.Length || r.Top[col / 5] is not { } h ? null : SeisekiCheckTarget(h, col % 5);
        // With two columns per place, cancelledCol is Math.Min(1, 1) = 1, which is the first-place
        // dam-sire column.
        AddPage("血統", "ketto",
        [
            new("父", ColWidth.Full(9), AlignLeft),
            new("母父", ColWidth.Full(9), AlignLeft),
        ],
        KettoText, KettoLink);
        // Item columns 0–3 are furlong splits, 4–7 are the winner's corner positions and 8–25 are
        // laps, so cancelledCol 8 puts "中止" in the first lap column.
        AddPage("タイム", "time",
        [
            ("ハロンタイム",
            [
                new("前3F", (ColWidth)4, AlignRight),
                new("前4F", (ColWidth)4, AlignRight),
                new("後3F", (ColWidth)4, AlignRight),
                new("後4F", (ColWidth)4, AlignRight),
            ]),
            ("1着馬の通過順",
            [
                new("1C", (ColWidth)2, AlignCenter),
                new("2C", (ColWidth)2, AlignCenter),
                new("3C", (ColWidth)2, AlignCenter),
                new("4C", (ColWidth)2, AlignCenter),
            ]),
            ("ラップタイム", [.. Enumerable.Range(1, LapCols).Select(i => new GridColumn(i.ToString(CultureInfo.InvariantCulture), (ColWidth)4, AlignRight))]),
        ],
        TimeText, cancelledCol: 8);
        // 券種ごとの列群。件数の分だけ組／配当／人の列を並べる。
        AddPage("払戻", "haraimodoshi",
            [.. HaraimodoshiBets.Select(b => (b.Item1.Name, Enumerable.Range(0, b.Item2).SelectMany(_ => HaraimodoshiColumns(b.Item3, b.Item4, b.Item5)).ToArray()))],
            HaraimodoshiText, cancelledCol: 0);
        // Item columns 0–3 hold differences and 4–7 hold values, which is the split RaceLevelText
        // relies on.
        AddPage("レースレベル", "race_level",
        [
            ("基準との差", LevelColumns()),
            ("値", LevelColumns()),
        ],
        RaceLevelText, cancelledCol: 0);
        // The negative cancelledCol keeps memos visible on cancelled races.
        AddPage("コメント", "comment",
        [
            ("レースメモ",
            [
                new("マーク", ColWidth.Full(3), AlignCenter),
                new("コメント", ColWidth.Full(24), AlignLeft),
            ]),
        ],
        CommentText, cancelledCol: -1);
        // This must be set before the next call, which returns early while it is null.
        _commentPage = _pages[^1];
        // This explicit call is needed because the ApplyColumns run inside AddPage happened before
        // _commentPage was assigned.
        FitCommentColumn();

        // 他でレースのコメントが直されたらそのレースの行だけ入れ替えて描き直す。
        _main.RaceCommentChanged += OnRaceCommentChanged;
        // ColumnVisibility.Changed is static, so without the removal below it would keep this
        // instance reachable and keep invoking it after the grids are gone.
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
        // タブが破棄されたら購読を外す。
        Tabs.Disposed += (_, _) =>
        {
            _main.RaceCommentChanged -= OnRaceCommentChanged;
            ColumnVisibility.Changed -= OnColumnVisibilityChanged;
        };
    }

    /// <summary>ページの「列を設定」の保存キー。ページ固有であることを明示するためページの識別子も付ける。</summary>
    private string? ColumnsKeyOf(Page page) => _columnsKey is null ? null : $"{_columnsKey}_{page.Key}";

    /// <summary>他の画面で直した列の表示にも追従する。</summary>
    private void OnColumnVisibilityChanged(string key)
    {
        // A key is the base key plus a distinct page key, so a change reapplies only the matching
        // page.
        foreach (var page in _pages.Where(p => ColumnsKeyOf(p) == key))
            ApplyColumns(page);
    }

    /// <summary>ページの「列を設定」の表示を反映する。先頭の列は常に表示し、残りは設定で隠せる。</summary>
    private void ApplyColumns(Page page)
    {
        // Ordinal comparison matches the stored names exactly as NameColumns built them.
        var hidden = new HashSet<string>(_columnsKey is null ? [] : ColumnVisibility.Hidden(ColumnsKeyOf(page)!), StringComparer.Ordinal);
        // Map lists full-column indexes that stay visible, and index 0 is always kept; if only
        // full index 1 is hidden, Map starts 0, 2, 3, ….
        page.Map = [.. Enumerable.Range(0, page.AllColumns.Length).Where(i => i == 0 || !hidden.Contains(page.Names[i]))];
        page.Columns = [.. page.Map.Select(i => page.AllColumns[i])];
        var groupOf = GroupIndexes(page.AllGroups);
        // Group widths are recounted from visible columns, and a group whose columns are all
        // hidden never appears in Map, so it drops out of the header.
        page.Groups = [.. page.Map.Select(i => groupOf[i]).Distinct().Select(g => (page.AllGroups[g].Label, page.Map.Count(i => groupOf[i] == g)))];
        // A visible column is a group end when the next visible column belongs to another group;
        // the last column is never included.
        page.GroupEndCols = [.. Enumerable.Range(0, page.Map.Length - 1).Where(c => groupOf[page.Map[c]] != groupOf[page.Map[c + 1]])];
        var grid = page.Grid;
        // Only visible race columns are frozen, so hiding one shrinks the frozen area.
        grid.FixedCols = page.Map.Count(i => i < _raceColumns.Length);
        GridColumns.Apply(grid, page.Columns);
        GridColumns.ApplyGroups(grid, page.Groups);
        // Hiding columns can move the comment column's visible position, so its width is fitted
        // again.
        if (page == _commentPage) FitCommentColumn();
        grid.Invalidate();
    }

    /// <summary>全列それぞれが属する列群の添字。</summary>
    private static int[] GroupIndexes((string Label, int)[] groups) => [.. groups.SelectMany((g, gi) => Enumerable.Repeat(gi, g.Item2))];

    /// <summary>表示中のページの列から、表示する列を選ばせる（先頭の列は常に表示）。設定はページごとに保存する。</summary>
    public void ChooseVisible(IWin32Window owner)
    {
        // Without a key there is nowhere to save a choice.
        if (_columnsKey is null) return;
        var page = CurrentPage;
        // The list starts at 1 because column 0 cannot be hidden.
        var items = Enumerable.Range(1, page.AllColumns.Length - 1).Select(i => (page.Names[i], page.Labels[i])).ToList();
        ColumnVisibility.Choose(owner, ColumnsKeyOf(page)!, items, $"{page.AllColumns[0].Caption}は常に表示します。", page.Title);
    }

    /// <summary>
    /// This is called once for each level group, so each group gets its own array.
    /// </summary>
    private static GridColumn[] LevelColumns() => [.. new[] { "1着", "1〜3着", "結果", "出走馬" }.Select(c => new GridColumn(c, (ColWidth)6, AlignRight))];

    /// <summary>払戻の各ブロックの列。組／配当の列幅は見本の文字列から測る。</summary>
    private static GridColumn[] HaraimodoshiColumns(string kumiSample, string paySample, int ninkiDigits) =>
    [
        new("組", ColWidth.Text(kumiSample), AlignCenter),
        new("配当", ColWidth.Text(paySample), AlignRight),
        new("人", (ColWidth)ninkiDigits, AlignCenter),
    ];

    public IReadOnlyList<RaceResult> Rows
    {
        get => _rows;
        set
        {
            _rows = value;
            foreach (var page in _pages)
            {
                // Two header rows come before the data rows.
                page.Grid.RowCount = _rows.Count + page.Grid.FixedRows;
                page.Grid.Invalidate();
            }
            // The comment column width depends on the new rows' text.
            FitCommentColumn();
        }
    }

    /// <summary>コメント列の幅を、各行のコメント（200字まで）から測る。</summary>
    private void FitCommentColumn()
    {
        // Returns until the comment page exists; Map itself defaults to an empty array.
        if (_commentPage?.Map is null) return;
        // The comment's full index is race-column count + 1; IndexOf gives -1 when the column is
        // hidden, and then nothing is fitted.
        var col = Array.IndexOf(_commentPage.Map, _raceColumns.Length + CommentCol);
        if (col >= 0) _commentPage.Grid.FitColumnToTexts(col, _rows.Select(r => CommentOf(r)), CommentMaxChars);
    }

    /// <summary>他でレースのコメントが直されたとき、そのレースの行だけ直して描く。</summary>
    private void OnRaceCommentChanged(RaceCode raceCode)
    {
        var changed = false;
        // Races are compared by code value, so every row of that race is refreshed.
        foreach (var row in _rows.Where(r => r.Race.RaceCode.Value == raceCode.Value))
        {
            row.RaceComment = _main.Services.KaisaiList.FindRaceComment(raceCode);
            changed = true;
        }
        // Rows from other races are untouched, and no redraw happens when none matched.
        if (!changed) return;
        FitCommentColumn();
        // Only the comment page shows comments, and _commentPage is set before this handler is
        // subscribed.
        _commentPage!.Grid.Invalidate();
    }

    /// <summary>全ページのグリッド。</summary>
    public IEnumerable<OddsGrid> Grids => _pages.Select(p => p.Grid);

    public OddsGrid ActiveGrid => CurrentPage.Grid;

    public OddsGrid FirstGrid => _pages[0].Grid;

    /// <summary>
    /// SelectedIndex is -1 when no tab is selected, so the first page is used instead.
    /// </summary>
    private Page CurrentPage => _pages[Math.Max(Tabs.SelectedIndex, 0)];

    /// <summary>全ページを再描画する。</summary>
    public void Repaint()
    {
        foreach (var page in _pages) page.Grid.Invalidate();
    }

    public void SelectFirstRow()
    {
        // FixedRows is the first data row.
        foreach (var page in _pages) page.Grid.CurrentRow = page.Grid.FixedRows;
    }

    /// <summary>Excel出力。<paramref name="currentOnly"/> が真なら表示中のページだけ、偽なら全ページ（表の名はページ名）。</summary>
    public List<Table> ToTables(bool currentOnly)
    {
        var tables = new List<Table>();
        foreach (var page in currentOnly ? [CurrentPage] : _pages)
        {
            // 1行目に列群の見出し、2行目に列名。
            List<string> group1 = [];
            // A group of n columns becomes its label followed by n-1 blanks, so ("1着", 5) gives
            // "1着", "", "", "", "".
            foreach (var (label, n) in page.Groups)
                for (var i = 0; i < n; i++) group1.Add(i == 0 ? label : "");
            List<IReadOnlyList<string>> printRows = [group1, [.. page.Columns.Select(c => c.Caption)]];
            foreach (var r in _rows)
                printRows.Add([.. Enumerable.Range(0, page.Columns.Length).Select(col =>
                {
                    var style = default(CellStyle);
                    // The style is discarded; Map skips hidden columns, so the export matches what
                    // is on screen.
                    return CellText(page, r, page.Map[col], ref style);
                })]);
            tables.Add(new Table(page.Title, printRows, 2));
        }
        return tables;
    }

    /// <summary>1〜3着馬を並べるページを作る。<paramref name="place"/> は1頭分の列で、1着・2着・3着の列群に同じ列を並べる。</summary>
    private void AddPage(string title, string key, GridColumn[] place, PlaceText text, PlaceLink link)
    {
        // The three place groups share one column array, so item / n gives the place and item % n
        // gives the column within it.
        var n = place.Length;
        AddPage(title, key,
        [
            ("1着", place),
            ("2着", place),
            ("3着", place),
        ],
        (RaceResult r, int col, ref CellStyle s) => r.Top[col / n] is not { } h ? "" : text(h, col % n, ref s),
        Math.Min(1, n - 1));
        // The Top.Length bound returns null for missing places, and the link callbacks return null
        // for empty codes, so those cells fall back to opening the entries.
        _pages[^1].Link = (r, col) => col / n >= r.Top.Length || r.Top[col / n] is not { } h ? null : link(h, col % n);
    }

    /// <summary>タブを作る（<paramref name="text"/> は、行と、レース条件の列を除いた列番号から表示する文字を返す）。グリッドは見出し2行＋件数の行数。<paramref name="cancelledCol"/> は中止のレースで「中止」と出す列（負なら中止のレースでも普通に表示する）。</summary>
    private void AddPage(
        string title,
        string key,
        (string Label, GridColumn[] Columns)[] groups,
        RightText text,
        int cancelledCol)
    {
        // Row 0 holds group labels and row 1 holds captions.
        const int FixedRowCount = 2;
        var allColumns = _raceColumns.Concat(groups.SelectMany(g => g.Columns));
        // The race columns form group 0, so GroupIndexes maps them to index 0.
        var allGroups = new[] { ("レース", _raceColumns.Length) }.Concat(groups.Select(g => (g.Label, g.Columns.Length)));
        var grid = new OddsGrid
        {
            Dock = DockStyle.Fill,
            FixedRows = FixedRowCount,
            FixedColsAsHeader = false,
        };
        var page = new Page
        {
            Title = title,
            Key = key,
            Grid = grid,
            AllColumns = [.. allColumns],
            AllGroups = [.. allGroups],
            CancelledCol = cancelledCol,
            Text = text,
        };
        // NameColumns must run first because ApplyColumns reads Names.
        NameColumns(page);
        ApplyColumns(page);
        // Only the header rows exist until Rows is set.
        grid.RowCount = grid.FixedRows;
        grid.DrawCell += e => DrawCell(page, e);
        grid.CellDoubleClicked += (col, row) => OpenCell(page, col, row);
        grid.CellRightClicked += (col, row, location) =>
        {
            // Clicks on header rows give i < 0 and are ignored.
            var i = row - grid.FixedRows;
            if (i is < 0 || i >= _rows.Count) return;
            // A check target with a non-empty code opens the check menu, and any other cell opens
            // the race menu.
            if (CheckTargetAt(page, col, i) is { } target && target.Code != "")
                Checks.ShowMenu(grid, location, target.Kind, target.Code, target.Name);
            else
                RaceMenu.Show(_main, grid, location, _rows[i].Race.RaceCode, _rows[i].Race, "結果");
        };
        // チェックの対象のセルには、そのチェックの内容をツールチップで出す。
        grid.CellNoteToolTip = (col, row) =>
        {
            // The tooltip uses the same row conversion and target lookup as the right-click menu.
            var i = row - grid.FixedRows;
            return i >= 0 && i < _rows.Count && CheckTargetAt(page, col, i) is { } target
                ? Checks.ToolTipOf(target.Kind, target.Code)
                : null;
        };
        grid.KeyDown += (_, e) =>
        {
            // Handled stops the grid from also acting on Enter.
            if (e.KeyCode != Keys.Enter) return;
            Open(grid.CurrentRow);
            e.Handled = true;
        };
        // Tabs and _pages are filled in the same order, so a tab index is also a page index for
        // CurrentPage.
        var tab = new TabPage(title);
        tab.Controls.Add(grid);
        Tabs.TabPages.Add(tab);
        _pages.Add(page);
    }

    /// <summary>列の保存名と、列を選ぶ画面に出す説明を作る。同じ列群に同じ見出しの列があれば「#2」のように番号を付ける。</summary>
    private static void NameColumns(Page page)
    {
        // Duplicate captions are counted per group/caption pair, not per caption alone.
        var groupOf = GroupIndexes(page.AllGroups);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        page.Names = new string[page.AllColumns.Length];
        page.Labels = new string[page.AllColumns.Length];
        for (var i = 0; i < page.AllColumns.Length; i++)
        {
            var group = page.AllGroups[groupOf[i]].Label;
            var caption = page.AllColumns[i].Caption;
            var full = $"{group}/{caption}";
            // GetValueOrDefault returns 0 on first sight, so the first column gets a plain name
            // and later ones get "#2", "#3"; for example, three entries of one bet type give
            // ".../組", ".../組#2" and ".../組#3".
            var n = seen[full] = seen.GetValueOrDefault(full) + 1;
            page.Names[i] = n == 1 ? full : $"{full}#{n}";
            // "R" means race number in the race group and jockey rank elsewhere; other captions
            // are looked up in CaptionDescriptions.
            var raceColumn = caption == "R" ? group == "レース" ? "レース番号" : "騎手ランク" : CaptionDescriptions.GetValueOrDefault(caption);
            // Race columns show "頭（頭数）"; other columns add the group, so the second-place
            // popularity column reads "人（2着の人気）" and the second entry of a bet-type group reads
            // "組（<group> 2件目）".
            page.Labels[i] = group == "レース" ? raceColumn is null ? caption : $"{caption}（{raceColumn}）" : $"{caption}（{group}{(n > 1 ? $" {n}件目" : "")}{(raceColumn is null ? "" : "の" + raceColumn)}）";
        }
    }

    /// <summary>表示中の列 <paramref name="col"/>・行 <paramref name="i"/> のセルのチェックの対象（なければ null）。</summary>
    private (CheckKind Kind, string Code, string Name)? CheckTargetAt(Page page, int col, int i)
    {
        // col is a visible index, so anything outside Map has no target.
        if (page.CheckTarget is null || col < 0 || col >= page.Map.Length) return null;
        var item = page.Map[col] - _raceColumns.Length;
        // A negative item is a race column, and race columns never have check targets.
        return item < 0 ? null : page.CheckTarget(_rows[i], item);
    }

    /// <summary>セルを描く。0行目は列群の見出し、1行目は列名。</summary>
    private void DrawCell(Page page, GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintGroupHeader(page.Grid, e, page.Groups); return; }
        if (e.Row == 1) { GridColumns.PaintHeader(page.Grid, e, page.Columns); return; }
        var style = GridColumns.CellStyleOf(page.Columns, e.Col);
        // Group boundaries get a darker right edge.
        if (page.GroupEndCols.Contains(e.Col)) style.RightLine = SystemColors.ControlDark; // 列群の境目の線
        var i = e.Row - page.Grid.FixedRows;
        // Grid rows beyond the data are painted empty.
        page.Grid.PaintCell(e, i < _rows.Count ? CellText(page, _rows[i], page.Map[e.Col], ref style) : "", style);
    }

    /// <summary>セルの文字。レース条件の列以外は、中止のレースなら暗くして、ページの中止の列に「中止」と出す。</summary>
    private string CellText(Page page, RaceResult r, int col, ref CellStyle style)
    {
        var item = col - _raceColumns.Length;
        // Race columns are shown normally even for cancelled races.
        if (item < 0) return RaceText(r, col, ref style);
        // On a cancelled race every page column is dimmed, and only the page's CancelledCol shows
        // "中止".
        if (r.Race.DataKubun.IsCancelled && page.CancelledCol >= 0)
        {
            CellColors.PaintDim(ref style, true);
            return item == page.CancelledCol ? "中止" : "";
        }
        return page.Text(r, item, ref style);
    }

    /// <summary>ダブルクリックで開く。リンクのあるセルはその先を、それ以外はそのレースの出馬表を開く。</summary>
    private void OpenCell(Page page, int col, int row)
    {
        // 表示中の列を、ページの全列での番号へ直す。
        if (col >= 0 && col < page.Map.Length) col = page.Map[col];
        // A col outside Map is left unmapped, gives a negative item, and falls through to Open.
        var i = row - page.Grid.FixedRows;
        var item = col - _raceColumns.Length;
        if (i >= 0 && i < _rows.Count && item >= 0 && page.Link?.Invoke(_rows[i], item) is { } action)
            action();
        else
            Open(row);
    }

    private void Open(int row)
    {
        // Every page uses two header rows, so CurrentPage's FixedRows is valid for whichever grid
        // raised the event.
        var i = row - CurrentPage.Grid.FixedRows;
        if (i >= 0 && i < _rows.Count)
            _main.ShowEntries(_rows[i].Race.RaceCode, "結果");
    }

    /// <summary>レース条件の列の文字。<paramref name="col"/> はページ全体の列。</summary>
    private string RaceText(RaceResult r, int col, ref CellStyle style)
    {
        var race = r.Race;
        if (_withDate)
        {
            if (col == 0) return RaceHistoryColumns.FormatDate(race.RaceCode.RaceDate);
            if (col == 1) return race.RaceCode.Place.ToS();
            // After the shift, col 0 is the race number on both layouts.
            col -= DateColumns.Length;
        }
        // The cases follow BaseRaceColumns order, so adding or reordering a race column means
        // changing both.
        switch (col)
        {
            case 0: return race.RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture);
            case 1: return race.HassoTime.ToS();
            case 2:
                style.Bold = race.Joken.IsG1;
                return race.RaceNameFull is "" ? race.RaceName : race.RaceNameFull;
            case 3: return race.Shubetsu.ToShort();
            case 4: return race.Joken.ToS();
            case 5: return race.Kigo.ShortText(race.RaceCode.Year);
            case 6: return race.Juryo.ToS();
            // The distance cell is coloured by track.
            case 7: CellColors.PaintTrack(ref style, race.Track); return race.Course;
            case 8: return race.Tenko.ToS();
            case 9: return (race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba).ToS();
            // A head count of 0 or less shows blank.
            case 10: return race.ShussoOrTorokuTosu is > 0 and var tosu ? tosu.ToString(CultureInfo.InvariantCulture) : "";
            // The time comes from the first-place horse and is blank when there is none or it has
            // no time.
            case 11: return r.Top[0] is { Time.HasValue: true } winner ? winner.Time.ToS() : "";
            // Case 12 is the dead-heat column.
            default: return r.HasDeadHeat ? "あり" : "";
        }
    }

    private static string SeisekiText(RaceUma h, int item, ref CellStyle style)
    {
        switch (item)
        {
            case 0: return h.Umaban.ToS();
            case 1:
                // The horse name is bold for the winner and coloured by its check, if one exists.
                style.Bold = h.Chakujun.IsWin;
                CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Uma, h.UmaCode));
                return h.UmaName;
            case 2: return RaceHistoryColumns.Text(RaceHistoryCol.Ninki, h, ref style);
            case 3:
                CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Kishu, h.KishuCode));
                return h.Kishu;
            // Item 4 is the jockey-rank column.
            default: return RaceHistoryColumns.Text(RaceHistoryCol.KishuRank, h, ref style);
        }
    }

    /// <summary>成績ページのチェックの対象（馬名・騎手の列）。</summary>
    private static (CheckKind Kind, string Code, string Name)? SeisekiCheckTarget(RaceUma h, int item) => item switch
    {
        1 => (CheckKind.Uma, h.UmaCode, h.UmaName),
        3 => (CheckKind.Kishu, h.KishuCode, h.Kishu),
        _ => null,
    };

    /// <summary>
    /// Only the horse and jockey columns link, and only when a code exists.
    /// </summary>
    private Action? SeisekiLink(RaceUma h, int item) => item switch
    {
        1 when h.UmaCode != "" => () => _main.ShowUma(h.UmaCode),
        3 when h.KishuCode != "" => () => _main.ShowKishu(h.KishuCode),
        _ => null,
    };

    private string KettoText(RaceUma h, int item, ref CellStyle style)
    {
        // Item 0 is the sire and item 1 the dam sire, each coloured by lineage.
        CellColors.PaintKeito(ref style, item == 0 ? h.FKeito : h.MfKeito, _main.Services.Ketto.GetKeitoColors());
        return item == 0 ? h.FName : h.MfName;
    }

    private Action? KettoLink(RaceUma h, int item) => item switch
    {
        0 when h.FCode != "" => () => _main.ShowHanshoku(h.FCode, h.FName),
        1 when h.MfCode != "" => () => _main.ShowHanshoku(h.MfCode, h.MfName),
        _ => null,
    };

    private static string TimeText(RaceResult r, int col, ref CellStyle style)
    {
        var race = r.Race;
        switch (col)
        {
            case 0: return race.HaronS3.ToS();
            case 1: return race.HaronS4.ToS();
            case 2: return race.HaronL3.ToS();
            case 3: return race.HaronL4.ToS();
        }
        if (col < 8)
        {
            // The corner columns 4–7 read winner positions 0–3; with no winner the position is 0,
            // which shows blank.
            var position = r.Top[0] is { } winner ? winner.Corner.Positions[col - 4] : 0;
            CellColors.PaintCornerPosition(ref style, col - 4, position, race.RaceCode.Place.IsJra);
            return position <= 0 ? "" : position.ToString(CultureInfo.InvariantCulture);
        }
        // Laps without a value are dropped first, so column 8 is the first valid lap and column 10
        // is the third; columns past the count show blank.
        var laps = race.LapTimes.Select(c => new Haron(c)).Where(h => h.HasValue).ToList();
        return col - 8 >= laps.Count ? "" : laps[col - 8].ToS();
    }

    private static string HaraimodoshiText(RaceResult r, int col, ref CellStyle style)
    {
        // No payout data, or a column outside the table, gives an empty cell.
        if (r.Haraimodoshi is null || col < 0 || col >= HaraimodoshiColumnItems.Length) return "";
        // Single-win entries take columns 0–2 and place entries take 3–11, so column 7 is (place,
        // entry 1) and 7 % 3 = 1 selects the payout.
        var (type, index) = HaraimodoshiColumnItems[col];
        var items = r.Haraimodoshi.Groups().First(g => g.Item1.Name == type.Name).Item2;
        // Fewer paid entries than reserved blocks leaves the extra blocks blank.
        if (index >= items.Length) return "";
        var item = items[index];
        // Each block is three columns starting at a multiple of 3, so col % 3 picks combination,
        // payout or popularity.
        switch (col % HaraimodoshiItemCols)
        {
            case 0:
                // Single-horse bets show one horse number, and ordered combinations use arrows.
                if (type.ByUmaban) return new Umaban(item.Code).ToS();
                var kumi = new Kumi(item.Code);
                return type.Ordered ? kumi.ToArrowS() : kumi.ToS();
            case 1:
                // The payout uses thousands separators, so 123456 shows as "123,456"; zero or
                // negative shows blank.
                return item.Pay <= 0 ? "" : item.Pay.ToString("N0", CultureInfo.InvariantCulture);
            default:
                CellColors.PaintNinki(ref style, item.Ninki);
                return item.Ninki.ToS();
        }
    }

    private static string RaceLevelText(RaceResult r, int col, ref CellStyle style)
    {
        // Races without a level show blank in all eight columns.
        var level = r.Level;
        if (level is null) return "";
        // Columns 0–3 show signed differences with colour, and 4–7 show raw values without colour.
        if (col < 4)
        {
            double? diff = col switch
            {
                0 => level.WinnerLevel,
                1 => level.Top3Level,
                2 => level.ResultLevel,
                _ => level.MemberLevel,
            };
            if (diff is not { } d) return "";
            CellColors.PaintRaceLevel(ref style, d);
            return FormatSigned(d, 1);
        }
        double? value = (col - 4) switch
        {
            0 => level.WinnerRi,
            1 => level.Top3Ri,
            2 => level.ResultRi,
            _ => level.MemberAbility,
        };
        return value is { } v ? Format(v, 1) : "";
    }

    private static string CommentText(RaceResult r, int col, ref CellStyle style)
    {
        // Column 0 is the bold mark.
        if (col == CommentCol) return CommentOf(r);
        style.Bold = true;
        return r.RaceComment?.Mark ?? "";
    }

    /// <summary>
    /// Line breaks become spaces so a memo fits one cell and is measured as one line.
    /// </summary>
    private static string CommentOf(RaceResult r) => r.RaceComment?.Comment.ReplaceLineEndings(" ") ?? "";

    private static readonly GridColumn[] DateColumns =
    [
        new("日付", (ColWidth)10, AlignCenter),
        new("場", ColWidth.Full(2), AlignCenter),
    ];

    /// <summary>
    /// The order must match the case numbers in RaceText.
    /// </summary>
    private static readonly GridColumn[] BaseRaceColumns =
    [
        new("R", (ColWidth)2, AlignCenter),
        new("発走", (ColWidth)5, AlignCenter),
        new("レース名", ColWidth.Full(16), AlignLeft),
        new("種別", ColWidth.Full(3), AlignCenter),
        new("条件", ColWidth.Full(5), AlignLeft),
        new("記号", ColWidth.Full(3), AlignCenter),
        new("重量", ColWidth.Full(3), AlignCenter),
        new("距離", ColWidth.Text("芝0000"), AlignCenter),
        new("天気", ColWidth.Full(2), AlignCenter),
        new("馬場", ColWidth.Full(2), AlignCenter),
        new("頭", (ColWidth)2, AlignCenter),
        new("タイム", (ColWidth)6, AlignCenter),
        new("同着", ColWidth.Full(2), AlignCenter),
    ];

    /// <summary>払戻ページの券種ごとのブロック（券種／件数／組と配当の列幅の見本／人気の列幅）。</summary>
    private static readonly (BetType Type, int Rows, string KumiSample, string PaySample, int NinkiDigits)[] HaraimodoshiBets =
    [
        (BetType.Tansho, 1, "18", "123,456", 2),
        (BetType.Fukusho, 3, "18", "123,456", 2),
        (BetType.Wakuren, 1, "8-8", "123,456", 2),
        (BetType.Umaren, 1, "18-18", "1,234,567", 3),
        (BetType.Umatan, 1, "18→18", "1,234,567", 3),
        (BetType.Wide, 3, "18-18", "1,234,567", 3),
        (BetType.Sanrenpuku, 1, "18-18-18", "1,234,567", 3),
        (BetType.Sanrentan, 1, "18→18→18", "12,345,678", 4),
    ];

    /// <summary>払戻ページの各列が表す券種と何件目か（1件につき組／配当／人の列）。</summary>
    private static readonly (BetType Type, int)[] HaraimodoshiColumnItems = [.. HaraimodoshiBets.SelectMany(b => Enumerable.Range(0, b.Rows).SelectMany(i => Enumerable.Repeat((b.Type, i), HaraimodoshiItemCols)))];

    /// <summary>列見出しの説明（列を選ぶ画面に出す）。</summary>
    private static readonly Dictionary<string, string> CaptionDescriptions = new()
    {
        ["番"] = "馬番",
        ["人"] = "人気",
        ["頭"] = "頭数",
    };

    /// <summary>1頭分のセルの文字。</summary>
    private delegate string PlaceText(RaceUma h, int item, ref CellStyle style);
    private delegate Action? PlaceLink(RaceUma h, int item);

    /// <summary>1行分のセルの文字（<c>col</c> はレース条件の列を除いた列番号）。<c>ref CellStyle</c> で色や太字を返す。</summary>
    private delegate string RightText(RaceResult r, int col, ref CellStyle style);

    /// <summary>ページ1枚分の列と表示。</summary>
    private sealed class Page
    {
        /// <summary>
        /// Title is both the tab caption and the exported table name.
        /// </summary>
        public string Title = "";
        public string Key = "";
        public OddsGrid Grid = null!;
        public GridColumn[] AllColumns = [];
        public (string Label, int)[] AllGroups = [];
        public string[] Names = [];
        public string[] Labels = [];
        /// <summary>
        /// Map holds the full-column index of each visible column, in visible order.
        /// </summary>
        public int[] Map = [];
        public GridColumn[] Columns = [];
        public (string Label, int Columns)[] Groups = [];
        /// <summary>
        /// -1 means a cancelled race's cells are drawn normally.
        /// </summary>
        public int CancelledCol = -1;
        public RightText Text = null!;
        public Func<RaceResult, int, Action?>? Link;
        public Func<RaceResult, int, (CheckKind Kind, string Code, string Name)?>? CheckTarget;
        /// <summary>
        /// Holds visible column indexes, recomputed by ApplyColumns.
        /// </summary>
        public HashSet<int> GroupEndCols = [];
    }
}
