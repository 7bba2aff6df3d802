/*
 * Runs a horse search window. The condition panel is read into an UmaSearchCondition, and the
 * search service returns a cursor for it. Batches from the cursor are added to _loaded, re-sorted
 * into _rows and drawn by a grid that has one header row. Loading runs on the UI thread and pumps
 * messages through Application.DoEvents, so the _loading and _cancel flags and repeated IsDisposed
 * checks stop scrolling, sorting, export and closing from clashing with an unfinished read.
 * Sorting and full export first read the cursor to the end, and display columns map back to Col
 * through _layout.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

// 馬検索。条件を入力して検索し、結果を表に並べる（続きはスクロールか続きボタンで読む）。
public sealed class FormUmaSearch : Form
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>
    /// Number of rows before the last one that the visible area may reach before LoadIfNearEnd
    /// reads the next page. With 100 data rows (RowCount 101), reading starts once the last visible
    /// row index is 95 or more.
    /// </summary>
    private const int LoadAheadRows = 5;

    /// <summary>
    /// Owning main window. It supplies the search and pedigree services, the windows opened from
    /// cells and the main status bar.
    /// </summary>
    private readonly FormMain _main;

    /// <summary>
    /// Every possible column in a fixed order. The numeric value of each member indexes Columns, so
    /// the two must stay in the same order.
    /// </summary>
    private enum Col
    {
        UmaName, Del, BirthDate, Sex, Keiro,
        ChakuJra, ShibaMigi, ShibaHidari, DirtMigi, DirtHidari, Honshoukin,
        F, M, Mf, Mm, Chokyoshi, Banushi, Breeder, Kigou, RaceCount
    }

    // 列の説明（列選択ダイアログで見出しに括弧で添える）。
    private static readonly Dictionary<Col, string> Descriptions = new()
    {
        [Col.ShibaMigi] = "着度数",
        [Col.ShibaHidari] = "着度数",
        [Col.DirtMigi] = "着度数",
        [Col.DirtHidari] = "着度数",
        [Col.ChakuJra] = "着度数",
    };

    /// <summary>
    /// Caption, width and alignment of every column, indexed by (int)Col. ApplyColumns picks from
    /// this array the columns that are not hidden.
    /// </summary>
    private static readonly GridColumn[] Columns =
    [
        new("馬名", ColWidth.Full(9), AlignLeft),
        new("抹消", ColWidth.Full(2), AlignCenter),
        new("生年月日", (ColWidth)10, AlignCenter),
        new("性別", ColWidth.Full(1), AlignCenter),
        new("毛色", ColWidth.Full(3), AlignCenter),
        new("中央合計", ColWidth.Text("00-00-00-00"), AlignCenter),
        new("芝 右", ColWidth.Text("00-00-00-00"), AlignCenter),
        new("芝 左", ColWidth.Text("00-00-00-00"), AlignCenter),
        new("ダート 右", ColWidth.Text("00-00-00-00"), AlignCenter),
        new("ダート 左", ColWidth.Text("00-00-00-00"), AlignCenter),
        new("本賞金", ColWidth.Text("000,000"), AlignRight),
        new("父", ColWidth.Full(9), AlignLeft),
        new("母", ColWidth.Full(9), AlignLeft),
        new("母父", ColWidth.Full(9), AlignLeft),
        new("母母", ColWidth.Full(9), AlignLeft),
        new("調教師", ColWidth.Full(4), AlignLeft),
        new("馬主", ColWidth.Full(12), AlignLeft),
        new("生産者", ColWidth.Full(18), AlignLeft),
        new("馬記号", ColWidth.Text("(父)(市)(地)"), AlignLeft),
        new("出走回数", (ColWidth)4, AlignRight),
    ];

    // 列の表示設定のキー。_layout は表に出す列（Col）を表示順に並べたもので、
    // 描画・クリック・出力はこれで表示列の添字を Col に戻す。馬名は外させない。
    private const string ColumnsKey = "uma_search";

    /// <summary>
    /// Both are filled by ApplyColumns, which the constructor calls before anything reads them.
    /// _columns[i] always describes the column _layout[i].
    /// </summary>
    private Col[] _layout = null!;
    private GridColumn[] _columns = null!;

    // 非表示に設定された列を外して表の列を作り直す（馬名は常に残す）。
    private void ApplyColumns()
    {
        // Hidden columns are stored by enum member name, so names are compared by exact ordinal
        // match.
        var hidden = new HashSet<string>(ColumnVisibility.Hidden(ColumnsKey), StringComparer.Ordinal);
        // Keeps enum order, so hiding a column never reorders the others. UmaName passes even if
        // its name is in the hidden set.
        _layout = Enum.GetValues<Col>().Where(c => c == Col.UmaName || !hidden.Contains(c.ToString())).ToArray();
        _columns = _layout.Select(c => Columns[(int)c]).ToArray();
        // Pushes the new column set to the grid and redraws, so an open window updates as soon as
        // the setting changes.
        GridColumns.Apply(_grid, _columns);
        _grid.Invalidate();
    }

    // 列の表示設定が変わったとき、この表のキーなら列を作り直す。
    private void OnColumnVisibilityChanged(string key)
    {
        // The Changed event is shared by every table, so changes under other keys are ignored.
        if (key == ColumnsKey)
        {
            ApplyColumns();
        }
    }

    // 条件パネル。項目名（見出し）と入力欄（TextBox・ComboBox・DateTimePicker）
    private readonly TextBox _umaName = Full(9);
    private readonly TextBox _umaCode = Half(10);
    private readonly TextBox _chokyoshiName = Full(6);
    private readonly TextBox _chokyoshiCode = Half(5);
    private readonly TextBox _breederName = Full(9);
    private readonly TextBox _breederCode = Half(6);
    private readonly TextBox _banushiName = Full(9);
    private readonly TextBox _banushiCode = Half(6);
    private readonly TextBox _fName = Full(12);
    private readonly TextBox _fCode = Half(10);
    private readonly TextBox _ffName = Full(12);
    private readonly TextBox _ffCode = Half(10);
    private readonly TextBox _fmName = Full(12);
    private readonly TextBox _fmCode = Half(10);
    private readonly TextBox _mName = Full(12);
    private readonly TextBox _mCode = Half(10);
    private readonly TextBox _mfName = Full(12);
    private readonly TextBox _mfCode = Half(10);
    private readonly TextBox _mmName = Full(12);
    private readonly TextBox _mmCode = Half(10);
    /// <summary>
    /// Range fields are plain text boxes. GetCondition parses them as integers and treats text that
    /// does not parse as no bound.
    /// </summary>
    private readonly TextBox _honshoukinFrom = NewText(6);
    private readonly TextBox _honshoukinTo = NewText(6);
    private readonly TextBox _chaku1From = NewText(3);
    private readonly TextBox _chaku1To = NewText(3);
    private readonly DateTimePicker _birthFrom = NewDate();
    private readonly DateTimePicker _birthTo = NewDate();
    /// <summary>
    /// Each combo item pairs the code passed in the condition with its label. The empty code means
    /// no filter.
    /// </summary>
    private readonly ComboBox _sex = NewCombo(("", "指定なし"), ("1", "牡馬"), ("2", "牝馬"), ("3", "騙馬"));
    /// <summary>
    /// Coat colour choices are the codes 1 to 11 formatted with D2, so 3 becomes "03". Each is
    /// labelled by Keiro's own text.
    /// </summary>
    private readonly ComboBox _keiro = NewCombo(new[] { ("", "指定なし") }.Concat(
        Enumerable.Range(1, 11).Select(i => i.ToString("D2", CultureInfo.InvariantCulture)).Select(c => (c, new Keiro(c).ToS()))).ToArray());
    private readonly ComboBox _del = NewCombo(("", "指定なし"), ("0", "現役"), ("1", "抹消"));
    // 馬記号は複数選べる（チェックしたコードの集合を条件に渡す）。
    private readonly List<(CheckBox Box, string Code)> _kigou = [];

    /// <summary>
    /// FixedRows = 1 keeps row 0 as the header. Throughout the form, item r of _rows is grid row r
    /// + 1.
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 1 };
    /// <summary>
    /// Holds the current sort column and order. Apply returns _loaded ordered by it, and
    /// PaintHeader marks the sorted header.
    /// </summary>
    private readonly GridSortState<Uma> _sort = new();

    /// <summary>
    /// _loaded keeps rows in the order the cursor delivered them. _rows is the sorted view rebuilt
    /// from it after each batch and each sort, and it is what drawing, clicks and export index.
    /// </summary>
    private readonly List<Uma> _loaded = [];
    private List<Uma> _rows = [];

    private ToolStripButton? _barSearch;
    private ToolStripButton? _barStop;
    private readonly ToolStripLabel _barStatus = ToolBars.Status();
    /// <summary>
    /// The 続き label and count buttons. They are visible only when no read is running and the cursor
    /// has more rows.
    /// </summary>
    private readonly List<ToolStripItem> _barMore = [];

    /// <summary>
    /// Condition of the last search, used for the export header. The panel may have been edited
    /// since that search.
    /// </summary>
    private UmaSearchCondition? _searched;
    private UmaSearchCursor? _cursor;
    /// <summary>
    /// Created on the first draw of a sire or dam-sire cell, then dropped on each new search.
    /// </summary>
    private KettoService.KeitoFinder? _keitoFinder;
    /// <summary>
    /// True while LoadMore runs. It blocks re-entry, because DoEvents lets clicks, scrolls and key
    /// presses run during a read.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Read by the cursor's cancel callback. It is set by the stop button and by closing the
    /// window.
    /// </summary>
    private bool _cancel;

    public FormUmaSearch(FormMain main, UmaSearchCondition? initial = null)
    {
        _main = main;

        Text = "馬検索";
        AppIcon.Apply(this);

        // Columns must exist before the grid gets its row count and handlers.
        ApplyColumns();
        _grid.RowCount = 1; // 見出しだけ

        _grid.DrawCell += Grid_DrawCell;
        // Header clicks arrive as display indexes. Converting them through _layout lets SortBy
        // work in Col terms whatever columns are hidden.
        _grid.HeaderClicked += (col, row) =>
        {
            if (row == 0 && col >= 0 && col < _layout.Length)
            {
                SortBy((int)_layout[col]);
            }
        };
        // Double-click and Enter both open the window linked to the cell.
        _grid.CellDoubleClicked += (c, r) => Open(ColOf(c), r);

        _grid.CellRightClicked += (c, r, location) =>
        {
            // 馬名・調教師の列でコードが取れればチェックのメニューを出す。
            if (CheckTargetAt(c, r) is (var kind, var code, var name) && code != "")
            {
                Checks.ShowMenu(_grid, location, kind, code, name);
                return;
            }

            // それ以外は賞金マスタのメニュー（馬主・生産者の列ならその対象を渡す）。
            var rr = r - 1;
            if (rr >= 0 && rr < _rows.Count)
            {
                // Columns other than owner and breeder give the menu a null target. A -1 from
                // ColOf also falls into the default arm.
                ShokinMasterMenu.Show(_main, _grid, location,
                    (Col)ColOf(c) switch
                    {
                        Col.Banushi => ShokinMasterTarget.Banushi(_rows[rr].BanushiCode),
                        Col.Breeder => ShokinMasterTarget.Breeder(_rows[rr].BreederCode),
                        _ => null,
                    });
            }
        };
        // Tooltip notes come from the check list, and only for horse-name and trainer cells. Every
        // other cell gets null.
        _grid.CellNoteToolTip = (c, r) => CheckTargetAt(c, r) is (var kind, var code, _) ? Checks.ToolTipOf(kind, code) : null;

        // Enter in the grid opens the current cell. ProcessDialogKey leaves Enter alone while the
        // grid has focus, so the key reaches this handler.
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Open(ColOf(_grid.CurrentCol), _grid.CurrentRow);
                e.Handled = true;
            }
        };

        // Both events live longer than this window, so they are unsubscribed on close to stop them
        // calling into a disposed form.
        _main.Services.Ketto.KeitoColorsChanged += RepaintKeito;
        ColumnVisibility.Changed += OnColumnVisibilityChanged;
        FormClosed += (_, _) =>
        {
            _main.Services.Ketto.KeitoColorsChanged -= RepaintKeito;
            ColumnVisibility.Changed -= OnColumnVisibilityChanged;
        };

        // 末尾近くへスクロールしたら次ページを読む。
        _grid.Scrolled += LoadIfNearEnd;
        // Resizing can expose empty space below the last row, which should also trigger a read.
        _grid.Resize += (_, _) => LoadIfNearEnd();

        // The Fill grid is added first so that the top-docked panel and tool bar added after it
        // take their space, and the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(BuildConditionPanel());
        Controls.Add(BuildToolBar());

        // An initial condition only fills the panel here. OnLoad starts the search once the window
        // has been shown and sized.
        if (initial != null)
        {
            SetCondition(initial);
        }
    }

    // 窓の幅は表の幅に合わせる。
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The width is the grid width plus a vertical scroll bar, the window frame (Width minus
        // ClientSize.Width) and 4 pixels. This lets every column fit next to the scroll bar.
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth
            + (Width - ClientSize.Width) + 4, int.MaxValue, true);
        // 初期条件が入っていればそのまま検索する
        if (GetCondition().HasAny)
        {
            StartSearch();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _cancel = true; // 読み込み中に閉じたら読み込みを止める
        base.OnFormClosing(e);
    }

    /// <summary>
    /// For horse-name and trainer cells, returns the check kind, code and display name. It returns
    /// null for the header, rows outside _rows and every other column. The code may be empty, and
    /// callers test for that.
    /// </summary>
    private (CheckKind Kind, string Code, string Name)? CheckTargetAt(int col, int row)
    {
        var r = row - 1;
        if (r < 0 || r >= _rows.Count)
        {
            return null;
        }

        var u = _rows[r];
        return (Col)ColOf(col) switch
        {
            Col.UmaName => (CheckKind.Uma, u.UmaCode, u.Name),
            Col.Chokyoshi => (CheckKind.Chokyoshi, u.ChokyoshiCode, u.ChokyoshiName),
            _ => null,
        };
    }

    // 表示列の添字から列（Col）へ。範囲外は -1。
    private int ColOf(int col) => col is >= 0 && col < _layout.Length ? (int)_layout[col] : -1;

    // 表に出す列を選ぶダイアログ（共通部品。馬名だけは消せない）。
    private void ChooseVisibleColumns()
    {
        // Lists every column except UmaName as (enum name, caption). Where Descriptions has an
        // entry, the description is added in full-width brackets, as in 芝 右（着度数）. The names become
        // the keys ApplyColumns later reads from the hidden set.
        var items = Enum.GetValues<Col>().Where(c => c != Col.UmaName)
            .Select(c => (c.ToString(),
                Descriptions.TryGetValue(c, out var desc) ? Columns[(int)c].Caption + "（" + desc + "）" : Columns[(int)c].Caption))
            .ToList();
        ColumnVisibility.Choose(this, ColumnsKey, items, "馬名は常に表示します。");
    }

    private ToolStrip BuildToolBar()
    {
        var bar = ToolBars.Create(this);
        var size = ToolBars.IconSize(bar);
        // Stored in fields because ShowLoading enables and disables these buttons.
        _barSearch = ToolBars.Button("検索", ToolIcons.Search(size), "この条件で検索します（Enter）", StartSearch);
        // Clearing writes a default condition into the panel. It leaves the loaded rows untouched.
        var btnClear = ToolBars.Button("クリア", ToolIcons.Clear(size), "検索条件をクリアします", () => SetCondition(new UmaSearchCondition()));
        _barStop = ToolBars.Button("中止", ToolIcons.Stop(size), "読み込みを中止します",
            () => { _cancel = true; });
        // Stop can only be used during a read, and ShowLoading switches it.
        _barStop.Enabled = false;

        bar.Items.AddRange(
        [
            _barSearch, btnClear,
            new ToolStripSeparator(),
            _barStop,
            _barStatus,
        ]);

        _barMore.Add(new ToolStripLabel("続き"));
        // Adds one button per count in MoreCounts. Each calls LoadMore with that exact count,
        // which reads a single batch instead of following the visible area.
        foreach (var n in MoreCounts)
        {
            _barMore.Add(ToolBars.Button(n.ToString(CultureInfo.InvariantCulture), null, $"続きを {n} 件読み込みます",
                () => LoadMore(n)));
        }
        bar.Items.AddRange(ToolBars.AfterStatus(_barMore));
        // Hidden until ShowLoading finds, after a read, that the cursor has more rows.
        foreach (var item in _barMore)
        {
            item.Visible = false;
        }

        bar.Items.Add(ToolBars.ColumnsButton(bar, "表に表示する列を選択します", ChooseVisibleColumns));
        // The export menu gets a callback saying whether unread rows remain. It calls Export with
        // the chosen format and whether all rows are wanted.
        bar.Items.Add(ToolBars.SearchExportMenu(bar,
            () => _cursor?.HasMore == true, (excel, all) => Export(excel, all), "", ""));
        return bar;
    }

    private void SetStatus(string text) => _barStatus.Text = text;

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Enter anywhere outside the grid, such as in a condition field, starts a search and is
        // consumed. Inside the grid, Enter is left for the grid's KeyDown.
        if (keyData == Keys.Enter && !_grid.ContainsFocus)
        {
            StartSearch();
            return true;
        }
        return base.ProcessDialogKey(keyData);
    }

    private void ShowLoading(bool loading)
    {
        // Search and stop are opposites: only one of them is usable at a time.
        _barSearch!.Enabled = !loading;
        _barStop!.Enabled = loading;

        var more = !loading && _cursor is { HasMore: true };
        foreach (var item in _barMore)
        {
            item.Visible = more;
        }
    }

    // 出力する。全件出すときは最後まで読んでから出し、途中で中止したら出力しない。
    private void Export(bool excel, bool all)
    {
        // Export cannot start during a read, because LoadMore is not re-entrant and _rows would
        // still be growing.
        if (_loading)
        {
            SetStatus("読み込みが終わってから出力してください");
            return;
        }

        // There is nothing to export when no search has been run, or when no rows are loaded and
        // no full read was asked for that could still bring some.
        if (_cursor is null || (_loaded.Count == 0 && !(all && _cursor.HasMore)))
        {
            SetStatus("出力する行がありません（検索してください）");
            return;
        }

        if (all && _cursor.HasMore)
        {
            // Reads the rest of the rows. The DoEvents calls inside may let the window close,
            // which is why disposal is checked next.
            LoadMore(all: true);
            if (IsDisposed)
            {
                return;
            }

            // 読み込みを止めた分だけだと、出力してあるものが「全て」ではない
            if (_cursor.HasMore)
            {
                SetStatus($"{_rows.Count:0} 件（中止したので出力していません）");
                return;
            }
        }

        // The header lines are the title, the searched condition items and a count text that notes
        // whether rows remain unread.
        var condition = new List<string> { "馬検索" };
        condition.AddRange(_searched?.DescribeItems() ?? []);
        condition.Add(ToolBars.ExportCountText(_rows.Count, _cursor.HasMore));
        var captions = _columns.Select(c => c.Caption).ToList();
        // Rows is evaluated only inside the save callbacks. Each cell goes through CellText with a
        // discarded style, so exported text matches the grid in its current sort and column order.
        IReadOnlyList<IReadOnlyList<string>> Rows()
            => _rows.Select(u => (IReadOnlyList<string>)_layout.Select(c =>
            {
                var style = default(CellStyle);
                return CellText(c, u, ref style);
            }).ToList()).ToList();

        // The suggested file name carries the current date and time in yyyyMMdd_HHmm form.
        var saved = excel
            ? ExcelSave.Run(this, "馬検索の結果を保存", $"馬検索_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                file => TableExport.SaveExcel(file, "馬検索", condition, captions, Rows()))
            : OutputFileSave.Run(this, "馬検索の結果を保存", "CSV (*.csv)|*.csv", "Excel",
                $"馬検索_{DateTime.Now:yyyyMMdd_HHmm}.csv", file => TableExport.SaveCsv(file, condition, captions, Rows()));
        if (saved is not null)
        {
            // Only a returned path is reported on the main status bar.
            _main.SetStatus(saved + " に保存しました");
        }
    }

    private void SortBy(int col)
    {
        // Clicks during a read are ignored; the user can sort once the read finishes.
        if (_loading)
        {
            return;
        }

        // col is a Col value here, so it is checked against the full Columns array. Nothing is
        // sorted before the first search.
        if (col < 0 || col >= Columns.Length || _cursor == null)
        {
            return;
        }

        // 読み込み途中のまま並べ替えると一部だけが並ぶので、先に最後まで読む。
        if (_cursor.HasMore)
        {
            LoadMore(all: true);
            if (IsDisposed || _cursor.HasMore)
            {
                return;
            }
        }

        // The sort state gets the column and its key. The result is applied to _loaded, not to the
        // previous order, and the selection returns to the first data row.
        _sort.Click(col, SortKeyOf((Col)col));
        _rows = _sort.Apply(_loaded);
        _grid.SelectAt(0, 1);
        _grid.Invalidate();
    }

    // 列ごとの並び順。数字で持っているものは数字にして並び替える（文字のままだと
    // 「10」が「2」の前に来る）。名前の列などは文字の順にしておく。
    private IGridSortKey<Uma> SortKeyOf(Col col) => col switch
    {
        Col.Del => GridSortKey<Uma>.Asc(u => u.IsDeleted ? 1 : 0),
        Col.BirthDate => GridSortKey<Uma>.Desc(u => NumberKey(u.BirthDate)),
        Col.Sex => GridSortKey<Uma>.Asc(u => NumberKey(u.Sex.Code)),
        Col.Keiro => GridSortKey<Uma>.Asc(u => NumberKey(u.Keiro.Code)),
        Col.ChakuJra => GridSortKey<Uma>.Desc(u => ChakuKey(u.ChakuJra)),
        Col.ShibaMigi => GridSortKey<Uma>.Desc(u => ChakuKey(u.ChakuBa[1])),
        Col.ShibaHidari => GridSortKey<Uma>.Desc(u => ChakuKey(u.ChakuBa[2])),
        Col.DirtMigi => GridSortKey<Uma>.Desc(u => ChakuKey(u.ChakuBa[4])),
        Col.DirtHidari => GridSortKey<Uma>.Desc(u => ChakuKey(u.ChakuBa[5])),
        Col.Honshoukin => GridSortKey<Uma>.Desc(u => (double)u.HonshoukinHeichi.ToI),
        Col.RaceCount => GridSortKey<Uma>.Desc(u => u.RaceCount),
        _ => NameKey(col),
    };

    // 名前の列。文字の順に番号を振る（空は順位なし）。
    private IGridSortKey<Uma> NameKey(Col col)
    {
        // Ranks the distinct non-empty cell texts of all loaded rows in current-culture order. For
        // example, texts B, A, A give A = 0 and B = 1. A row with empty text gets a null key, and
        // going through CellText makes the ranking match what the cell shows.
        var order = _loaded.Select(Text).Where(n => !string.IsNullOrEmpty(n))
            .Distinct().OrderBy(n => n, StringComparer.CurrentCulture).Select((n, i) => (n, i))
            .ToDictionary(x => x.n, x => (double)x.i);
        return GridSortKey<Uma>.Asc(u => order.TryGetValue(Text(u), out var i) ? i : (double?)null);

        string Text(Uma u)
        {
            var style = default(CellStyle);
            return CellText(col, u, ref style);
        }
    }

    // 着度数を並び順の数にする（1着、2着、3着の順に重みをつける）
    private static double ChakuKey(Chakudosu c) => c.Chaku1 * 1e8 + c.Chaku2 * 1e4 + c.Chaku3;

    // 数字のコードを並び順の数にする。数字でなければ順位なし。
    private static double? NumberKey(string code)
        => double.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : (double?)null;

    /// <summary>
    /// Batch sizes offered by the 続き buttons.
    /// </summary>
    private static readonly int[] MoreCounts = [100, 200, 500];

    // 条件パネル

    private Control BuildConditionPanel()
    {
        // 見出しと入力欄を順に並べ、幅に合わせて折り返す
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(6, 4, 6, 4),
        };

        // Adds controls in order, and the flow panel wraps them to the window width.
        void Items(params Control[] controls) => flow.Controls.AddRange(controls);

        // 項目
        Items(NewLabel("馬名"), _umaName,
            NewLabel("馬コード"), _umaCode,
            NewLabel("調教師名"), _chokyoshiName,
            NewLabel("調教師コード"), _chokyoshiCode,
            NewLabel("生産者名"), _breederName,
            NewLabel("生産者コード"), _breederCode,
            NewLabel("馬主名"), _banushiName,
            NewLabel("馬主コード"), _banushiCode,
            NewLabel("性別"), _sex,
            NewLabel("毛色"), _keiro,
            NewLabel("馬記号"));
        // 馬記号はチェックボックスで選ぶ
        foreach (var c in UmaKigou.Shorts)
        {
            // Each marking code gets a checkbox, stored with its code for GetCondition and
            // SetCondition.
            var box = NewCheck(c);
            _kigou.Add((box, c));
            flow.Controls.Add(box);
        }
        // Forces a line break after the last marking box so the pedigree fields start on a new
        // line. This relies on UmaKigou.Shorts being non-empty.
        flow.SetFlowBreak(_kigou[^1].Box, true);

        // 血統（父方・母方）とその他の条件
        Items(NewLabel("父名"), _fName, NewLabel("父馬コード"), _fCode,
            NewLabel("父父名"), _ffName, NewLabel("父父馬コード"), _ffCode,
            NewLabel("父母名"), _fmName, NewLabel("父母馬コード"), _fmCode);
        // The father-side and mother-side pedigree rows each end with a forced break.
        flow.SetFlowBreak(_fmCode, true);
        Items(NewLabel("母名"), _mName, NewLabel("母馬コード"), _mCode,
            NewLabel("母父名"), _mfName, NewLabel("母父馬コード"), _mfCode,
            NewLabel("母母名"), _mmName, NewLabel("母母馬コード"), _mmCode);
        flow.SetFlowBreak(_mmCode, true);
        Items(NewLabel("本賞金累計（万円）"), _honshoukinFrom, NewLabel("〜"), _honshoukinTo,
            NewLabel("生年月日"), _birthFrom, NewLabel("〜"), _birthTo,
            NewLabel("中央1着回数"), _chaku1From, NewLabel("〜"), _chaku1To,
            NewLabel("競走馬抹消区分"), _del);

        return flow;
    }

    /// <summary>
    /// UseMnemonic is off, so an ampersand in a caption is shown instead of being taken as an
    /// access key.
    /// </summary>
    private static Label NewLabel(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 7, 2, 0), UseMnemonic = false };

    /// <summary>
    /// Width grows 9 pixels per character on a 14-pixel base, so 6 characters give 68 pixels.
    /// </summary>
    private static TextBox NewText(int chars) => new() { Width = 14 + chars * 9, Margin = new Padding(0, 3, 2, 3) };

    private static TextBox Full(int chars) => ConditionText.Full(chars, 2);

    private static TextBox Half(int chars) => ConditionText.Half(chars, 2);

    private static CheckBox NewCheck(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(2, 5, 2, 0) };

    private static DateTimePicker NewDate() => DatePickers.Create(true, true);

    /// <summary>
    /// Bound to the combo so that DisplayMember and ValueMember can name its properties.
    /// </summary>
    private sealed record ComboItem(string Value, string Text);

    private static ComboBox NewCombo(params (string Value, string Text)[] items)
    {
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(ComboItem.Text),
            ValueMember = nameof(ComboItem.Value),
            Margin = new Padding(0, 3, 0, 3)
        };
        // The DataSource is a List<ComboItem>, which SetValue casts back to.
        combo.DataSource = items.Select(i => new ComboItem(i.Value, i.Text)).ToList();
        // Width fits the longest label, plus a scroll bar width and 16 pixels for the drop-down
        // button.
        combo.Width = items.Max(i => TextRenderer.MeasureText(i.Text, combo.Font).Width) + SystemInformation.VerticalScrollBarWidth + 16;
        return combo;
    }

    /// <summary>
    /// Returns an empty string when nothing is selected, which is the no-filter code.
    /// </summary>
    private static string Value(ComboBox c) => (c.SelectedItem as ComboItem)?.Value ?? "";

    private static void SetValue(ComboBox c, string value)
    {
        var list = (List<ComboItem>)c.DataSource;
        // A value not in the list selects the first item. In every combo built here, that item is
        // the no-filter choice.
        c.SelectedItem = list.FirstOrDefault(i => i.Value == value) ?? list[0];
    }

    // 条件パネルを見た目そのままの条件にする

    private UmaSearchCondition GetCondition()
    {
        // Text is trimmed first. Empty or unparsable text becomes null, which means no bound.
        static int? Int(TextBox t) => int.TryParse(t.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
        static long? Long(TextBox t) => long.TryParse(t.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

        // 表は馬の 8 桁日付で持っているので、その形にしてやる。入っていないときは絞り込まない
        static string Date8(DateTimePicker d) => d.Checked ? Domain.Date8.ToDate8(d.Value) : "";
        static string T(TextBox t) => t.Text.Trim();

        // Every field is copied as shown, including empty strings. StartSearch and OnLoad test
        // HasAny on the result.
        return new UmaSearchCondition
        {
            UmaName = T(_umaName),
            UmaCode = T(_umaCode),
            ChokyoshiName = T(_chokyoshiName),
            ChokyoshiCode = T(_chokyoshiCode),
            BreederName = T(_breederName),
            BreederCode = T(_breederCode),
            BanushiName = T(_banushiName),
            BanushiCode = T(_banushiCode),
            FName = T(_fName),
            FCode = T(_fCode),
            FfName = T(_ffName),
            FfCode = T(_ffCode),
            FmName = T(_fmName),
            FmCode = T(_fmCode),
            MName = T(_mName),
            MCode = T(_mCode),
            MfName = T(_mfName),
            MfCode = T(_mfCode),
            MmName = T(_mmName),
            MmCode = T(_mmCode),
            Sex = Value(_sex),
            KeiroCode = Value(_keiro),
            DelKubun = Value(_del),
            BirthDateFrom = Date8(_birthFrom),
            BirthDateTo = Date8(_birthTo),
            HonshoukinFrom = Long(_honshoukinFrom),
            HonshoukinTo = Long(_honshoukinTo),
            ChakuJra1From = Int(_chaku1From),
            ChakuJra1To = Int(_chaku1To),
            Kigou = _kigou.Where(k => k.Box.Checked).Select(k => k.Code).ToHashSet()
        };
    }

    // 条件を条件パネルに写す（初期条件やクリアのとき）
    private void SetCondition(UmaSearchCondition c)
    {
        // A null bound becomes an empty box.
        string S(long? v) => v?.ToString(CultureInfo.InvariantCulture) ?? "";

        // 8桁日付は DateTimePicker に戻す。空は（チェック）外す
        void Date(DateTimePicker d, string date8)
        {
            // The picker is checked only when the text parses as an 8-digit date. Its value is set
            // only in that case, so an unchecked picker keeps its old value.
            d.Checked = Date8.TryParse(date8, out var v);
            if (d.Checked)
            {
                d.Value = v;
            }
        }

        _umaName.Text = c.UmaName;
        _umaCode.Text = c.UmaCode;
        _chokyoshiName.Text = c.ChokyoshiName;
        _chokyoshiCode.Text = c.ChokyoshiCode;
        _breederName.Text = c.BreederName;
        _breederCode.Text = c.BreederCode;
        _banushiName.Text = c.BanushiName;
        _banushiCode.Text = c.BanushiCode;
        _fName.Text = c.FName;
        _fCode.Text = c.FCode;
        _ffName.Text = c.FfName;
        _ffCode.Text = c.FfCode;
        _fmName.Text = c.FmName;
        _fmCode.Text = c.FmCode;
        _mName.Text = c.MName;
        _mCode.Text = c.MCode;
        _mfName.Text = c.MfName;
        _mfCode.Text = c.MfCode;
        _mmName.Text = c.MmName;
        _mmCode.Text = c.MmCode;
        // Codes not in a list fall back to its first item through SetValue.
        SetValue(_sex, c.Sex);
        SetValue(_keiro, c.KeiroCode);
        SetValue(_del, c.DelKubun);
        Date(_birthFrom, c.BirthDateFrom);
        Date(_birthTo, c.BirthDateTo);
        _honshoukinFrom.Text = S(c.HonshoukinFrom);
        _honshoukinTo.Text = S(c.HonshoukinTo);
        _chaku1From.Text = S(c.ChakuJra1From);
        _chaku1To.Text = S(c.ChakuJra1To);
        // Every marking box is set, so markings missing from the condition are cleared.
        foreach (var (box, code) in _kigou)
        {
            box.Checked = c.Kigou.Contains(code);
        }
    }

    // 検索実行
    private void StartSearch()
    {
        // Ignored while a read runs, because the cursor would be replaced under it.
        if (_loading)
        {
            return;
        }

        var noCondition = GetCondition();
        // An empty condition is refused with a status message, and the previous results stay in
        // place.
        if (!noCondition.HasAny)
        {
            SetStatus("検索条件を入力してください");
            return;
        }

        // Replaces the cursor and clears every piece of per-search state before reading the first
        // page. That includes loaded rows, the sort, the lineage finder and the grid down to its
        // header.
        _cursor = _main.Services.UmaSearch.Search(noCondition);
        _searched = noCondition;
        _loaded.Clear();
        _rows = [];
        _sort.Reset();
        _keitoFinder = null;
        _grid.RowCount = 1; // 見出しだけ
        _grid.SelectAt(0, 1);
        _grid.Invalidate();

        // With no count, LoadMore keeps reading while the bottom of the table is visible.
        LoadMore();
    }

    private void LoadIfNearEnd()
    {
        if (_loading || _cursor == null || !_cursor.HasMore)
        {
            return;
        }

        // Row indexes count the header, so the last data row is RowCount - 1.
        if (_grid.LastVisibleRow >= _grid.RowCount - 1 - LoadAheadRows)
        {
            LoadMore();
        }
    }

    // 読みにいった所（生まれた年度）を「読み込んでいます…〇年生まれ」で出し続ける。
    // 件数の指定が無いときは、表の下端が見えている間（all なら最後まで）読み続ける。
    private void LoadMore(int? count = null, bool all = false)
    {
        // Re-entry is refused. Scroll and resize events raised through DoEvents during a read end
        // here.
        if (_loading || _cursor == null)
        {
            return;
        }

        _loading = true;
        // Clears any earlier stop request, so one press of 中止 stops only the current read.
        _cancel = false;
        ShowLoading(true);

        UseWaitCursor = true;
        try
        {
            // The loop repeats only when no count was given, no stop was asked for and rows
            // remain. It also needs all to be set or the last data row to be visible: 100 rows
            // with RowCount 101 and LastVisibleRow 100 read another batch.
            do
            {
                // Each cursor step reads up to count rows, or 100 when no count is given. The
                // first callback pumps messages and reports whether to stop, the second shows the
                // birth year being read, and the third receives each batch.
                _cursor.Next(count ?? 100,
                    () =>
                    {
                        Application.DoEvents();
                        return _cancel || IsDisposed;
                    },
                    year => SetStatus($"{_rows.Count:0} 件  読み込んでいます… {year}年生まれ"),
                    rows =>
                    {
                        // The window may have closed during DoEvents; if so, the batch is dropped.
                        if (IsDisposed)
                        {
                            return;
                        }
                        _loaded.AddRange(rows);
                        // The whole loaded list is re-sorted for each batch, so an active sort
                        // stays in force as rows arrive.
                        _rows = _sort.Apply(_loaded);
                        _grid.RowCount = _rows.Count + 1; // +見出し
                        _grid.Invalidate();
                        _grid.Update(); // すぐ描いて行が増えるのを見せる
                    });

                // Returning here still runs the finally block, which skips UI updates once the
                // form is disposed.
                if (IsDisposed)
                {
                    return;
                }
            } while (count == null && !_cancel && _cursor.HasMore && (all || _grid.LastVisibleRow >= _grid.RowCount - 1));
        }
        finally
        {
            // Reset even after an exception or a close, so the form is never stuck in the loading
            // state.
            _loading = false;

            if (!IsDisposed)
            {
                UseWaitCursor = false;
                SetStatus(_cursor.HasMore
                    ? $"{_rows.Count:0} 件（続きあり。下までスクロールするか、続きの件数をクリックすると読み込みます）"
                    : $"{_rows.Count:0} 件");
                ShowLoading(false);
            }
        }
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        // e.Col is a display index; _layout turns it into the column to draw.
        var col = _layout[e.Col];

        if (e.Row == 0)
        {
            var style = CellStyle.Aligned(_columns[e.Col].HeaderAlign);
            _sort.PaintHeader((int)col, ref style); // 並んでいる列の見出しに印
            _grid.PaintCell(e, _columns[e.Col].Caption, style);
            return;
        }

        // Data cells start from the column's style, and CellText may add bold or check colours to
        // it.
        var style0 = GridColumns.CellStyleOf(_columns, e.Col);
        var r = e.Row - 1;
        // Grid rows beyond _rows draw as empty cells.
        var text = r < _rows.Count ? CellText(col, _rows[r], ref style0) : "";
        if (r < _rows.Count && (col == Col.F || col == Col.Mf))
        {
            // 系統の引き当ては一度作って使い回す（行ごとに作り直さない）
            _keitoFinder ??= _main.Services.Ketto.CreateKeitoFinder();
            // Sire and dam-sire cells are coloured by the lineage found for that ancestor's code.
            var code = col == Col.F ? _rows[r].FCode : _rows[r].MfCode;
            CellColors.PaintKeito(ref style0, _keitoFinder.Find(code), _main.Services.Ketto.GetKeitoColors());
        }
        _grid.PaintCell(e, text, style0);
    }

    // 系統色の設定が変わったら描き直す
    private void RepaintKeito() => _grid.Invalidate();

    // セルの文字を返す。馬名と調教師の列では style に太字やチェックの色を付ける。
    private static string CellText(Col col, Uma u, ref CellStyle style)
    {
        switch (col)
        {
            case Col.UmaName:
                // 馬名は太字。チェックしてあればその色を付ける
                style.Bold = true;
                CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Uma, u.UmaCode));
                return u.Name;
            case Col.Del:
                return u.IsDeleted ? "抹消" : "現役";
            case Col.BirthDate:
                // An empty raw birth date stays empty instead of being formatted.
                return u.BirthDate == "" ? "" : u.BirthDateS;
            case Col.Sex:
                return u.Sex.ToS() is { Length: > 0 } sex ? sex : "";
            case Col.Keiro:
                return u.Keiro.ToS() is { Length: > 0 } keiro ? keiro : "";
            case Col.ChakuJra:
                return u.ChakuJra.ToShort();
            case Col.ShibaMigi:
                // These slot numbers match SortKeyOf, so each column sorts by what it shows.
                return u.ChakuBa[1].ToShort();
            case Col.ShibaHidari:
                return u.ChakuBa[2].ToShort();
            case Col.DirtMigi:
                return u.ChakuBa[4].ToShort();
            case Col.DirtHidari:
                return u.ChakuBa[5].ToShort();
            case Col.Honshoukin:
                return u.HonshoukinHeichi.ToS();
            case Col.F:
                return u.FName;
            case Col.M:
                return u.MName;
            case Col.Mf:
                return u.MfName;
            case Col.Mm:
                return u.MmName;
            case Col.Chokyoshi:
                // Trainer text is not bold, but it gets the check colour the same way horse names
                // do.
                CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Chokyoshi, u.ChokyoshiCode));
                return u.ChokyoshiName;
            case Col.Banushi:
                return u.BanushiName;
            case Col.Breeder:
                return u.BreederName;
            case Col.Kigou:
                return u.UmaKigou.ToS();
            case Col.RaceCount:
                return u.RaceCount.ToString(CultureInfo.InvariantCulture);
            default:
                return "";
        }
    }

    /// <summary>
    /// col is a Col value from ColOf, so -1 or anything past Columns is ignored, as is the header
    /// row.
    /// </summary>
    private void Open(int col, int row)
    {
        var r = row - 1;
        if (r < 0 || r >= _rows.Count || col < 0 || col >= Columns.Length)
        {
            return;
        }

        var u = _rows[r];

        // 列ごとの結びつき先。開けなかったときとこれ以外の列は馬情報へ。
        var link = (Col)col switch
        {
            Col.F => OpenIf(UmaSearchLink.Ketto(u, 0) != null, () => _main.ShowHanshoku(u.FCode, u.FName)),
            Col.M => UmaSearchLink.Open(_main, UmaSearchLink.Ketto(u, 1)),
            Col.Mf => OpenIf(UmaSearchLink.Ketto(u, 4) != null, () => _main.ShowHanshoku(u.MfCode, u.MfName)),
            Col.Mm => UmaSearchLink.Open(_main, UmaSearchLink.Ketto(u, 5)),
            Col.Banushi => OpenIf(UmaSearchLink.Banushi(u) != null, () => _main.ShowBanushi(u.BanushiCode)),
            Col.Breeder => OpenIf(UmaSearchLink.Breeder(u) != null, () => _main.ShowBreeder(u.BreederCode)),
            Col.Chokyoshi => SeisekiMasterLink.Open(_main,
                SeisekiMasterLink.Chokyoshi(u.ChokyoshiCode)),
            _ => false,
        };
        if (link)
        {
            return;
        }

        // A column without a link, or a link that did not open, shows the horse itself.
        _main.ShowUma(u.UmaCode);
    }

    // 条件が成り立つときだけ開き、開いたかどうかを返す。
    private static bool OpenIf(bool condition, Action open)
    {
        if (condition)
        {
            open();
        }
        return condition;
    }
}
