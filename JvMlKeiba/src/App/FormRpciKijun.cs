/*
 * Edits two tables of pace reference values, course-by-course RPCI thresholds and newcomer shifts,
 * loaded from `_main.Services.RpciKijun` into the lists `_kijun` and `_shinba`. Each grid row
 * carries its entity in `Tag`, and `Commit` copies cell text back into those objects, checking
 * cells in order and stopping at the first bad one. The course grid shows only the rows that match
 * the place and track filters, while the lists keep every row. So filter changes, adding rows and
 * saving all run `Commit` first. `_updating` is raised whenever code fills grids or combos, so
 * those changes neither mark the form dirty nor re-enter the filter handler. `_dirty` drives the
 * title mark, the save and undo buttons, and the close prompt.
 */
using System.Globalization;

using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>
/// ペースの基準（RPCI の基準値と新馬のずれ）を編集・保存する画面。コース別の基準と新馬のずれの
/// 2つの表をタブで切り替え、コース別の基準は競馬場・トラックで絞り込める。
/// 保存しても自動では再計算しない（出走馬派生データを再計算すると、ハイ先行残り・スロー追込に反映される）。
/// 保存時の検査は RpciKijunService.Validate。
/// デフォルトに戻す・元に戻すは確認してから実行する。
/// </summary>
public sealed class FormRpciKijun : Form
{
    private readonly FormMain _main;
    private readonly ToolStrip _tool;
    private ToolStripButton _save = null!;
    private ToolStripButton _cancel = null!;
    private bool _dirty;
    /// <summary>
    /// Set while code fills grids or changes filter combos, so `CellValueChanged` does not mark the
    /// form dirty and `OnFilterChanged` returns at once.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Filter combo indexes the course grid was last built with; `OnFilterChanged` puts the combos
    /// back to these when `Commit` rejects a cell.
    /// </summary>
    private int _shownPlace;
    private int _shownType;

    private readonly DataGridView _kijunGrid = EditGrid.Create();
    private readonly DataGridView _shinbaGrid = EditGrid.Create();
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly ToolStripComboBox _place = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ToolStripComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ToolStripLabel _info = ToolBars.Status();

    /// <summary>
    /// Holds every course row, including rows hidden by the filter; `Save` passes this full list,
    /// so hidden rows are kept.
    /// </summary>
    private List<RpciKijunRow> _kijun = [];
    private List<RpciShinbaShift> _shinba = [];

    /// <summary>
    /// Index 0 is the course tab because it is added first in the constructor.
    /// </summary>
    private bool OnKijunTab => _tabs.SelectedIndex == 0;

    public FormRpciKijun(FormMain main)
    {
        // Created before `SetupToolbar`, which fills it and reads its icon size.
        _tool = ToolBars.Create(this);

        _main = main;
        Text = "ペースの基準";
        AppIcon.Apply(this);
        SetupToolbar();
        SetupGrids();

        TabPage kijunPage = new("コース別の基準");
        kijunPage.Controls.Add(_kijunGrid);
        TabPage shinbaPage = new("新馬のずれ");
        shinbaPage.Controls.Add(_shinbaGrid);
        _tabs.TabPages.AddRange(kijunPage, shinbaPage);
        // Switching tabs only refreshes the toolbar; neither grid is rebuilt.
        _tabs.SelectedIndexChanged += (_, _) => UpdateToolbar();

        Controls.Add(_tabs);         // Fill が先、ToolStrip が後
        Controls.Add(_tool);
    }

    private void SetupToolbar()
    {
        int icon = ToolBars.IconSize(_tool);

        _place.ComboBox.Width = LogicalToDeviceUnits(80);
        // Item order matters to `FilterPlace`: index 0 is no filter, indexes 1 to `Places.Count`
        // are the places, and the last item is the pooled row. With 10 places, index 11 gives "".
        _place.Items.Add(All);
        foreach (Place p in RpciKijunService.Places)
            _place.Items.Add(p.ToS());
        _place.Items.Add("全体");
        _place.SelectedIndex = 0;
        _type.ComboBox.Width = LogicalToDeviceUnits(70);
        // Index 1 becomes `FilterType` 0 and index 2 becomes 1, the same codes as `TypeItems`.
        _type.Items.AddRange([All, "芝", "ダート"]);
        _type.SelectedIndex = 0;
        _place.SelectedIndexChanged += (_, _) => OnFilterChanged();
        _type.SelectedIndexChanged += (_, _) => OnFilterChanged();

        _save = Button("保存", "編集した基準を保存します", Save, ToolIcons.Save(icon));
        _cancel = Button("元に戻す", "編集した値を破棄して、保存してある値を復元します", Cancel);

        _tool.Items.AddRange(
        [
            new ToolStripLabel("競馬場"), _place,
            new ToolStripLabel("トラック"), _type,
            new ToolStripSeparator(),
            Button("行を追加", "表示しているタブのいちばん上に新しい行を追加します",
                AddRow, ToolIcons.Add(icon)),
            Button("行を削除", "選択している行を削除します",
                DeleteRow, ToolIcons.Delete(icon)),
            new ToolStripSeparator(),
            _save,
            _cancel,
            new ToolStripSeparator(),
            Button("デフォルトに戻す", "アプリに同梱の基準表（保存データから作成したもの）で置き換えます",
                ResetToBundled),
            _info,
        ]);
    }

    private void SetupGrids()
    {
        DataGridView kijun = _kijunGrid;
        // The values are place codes plus `PooledPlace`. A pooled row is shown as "00" here, and
        // `Commit` stores it back as an empty place code.
        kijun.Columns.Add(EditGrid.ComboColumn(kijun, "場", 2,
            RpciKijunService.Places.Select(p => new EditGrid.Item(p.Code, p.ToS())).Append(new EditGrid.Item(PooledPlace, "全体"))));
        kijun.Columns.Add(EditGrid.ComboColumn(kijun, "トラック", 3, TypeItems));
        kijun.Columns.Add(EditGrid.NumberColumn("距離", EditGrid.Half(kijun, 5)));
        // "-" stands for no inside/outside value; `Commit` turns it into null.
        kijun.Columns.Add(EditGrid.ComboColumn(kijun, "内外", 1,
            new EditGrid.Item("0", "内"), new EditGrid.Item("1", "外"), new EditGrid.Item(NoUchiSoto, "-")));
        kijun.Columns.Add(EditGrid.NumberColumn("レース数", EditGrid.Full(kijun, 4)));
        string[] valueHeaders = ["かなりハイ", "ハイ", "中央値", "スロー", "かなりスロー"];
        foreach (string text in valueHeaders)
            kijun.Columns.Add(EditGrid.NumberColumn(text, EditGrid.Full(kijun, 6)));
        // `RowIndex` is -1 for header changes, which are not edits.
        kijun.CellValueChanged += (_, e) =>
        {
            if (!_updating && e.RowIndex >= 0)
                MarkDirty();
        };

        DataGridView shinba = _shinbaGrid;
        shinba.Columns.Add(EditGrid.ComboColumn(shinba, "トラック", 3, TypeItems));
        shinba.Columns.Add(EditGrid.NumberColumn("距離", EditGrid.Half(shinba, 5)));
        shinba.Columns.Add(EditGrid.NumberColumn("レース数", EditGrid.Full(shinba, 4)));
        shinba.Columns.Add(EditGrid.NumberColumn("ずれ", EditGrid.Full(shinba, 4)));
        shinba.CellValueChanged += (_, e) =>
        {
            if (!_updating && e.RowIndex >= 0)
                MarkDirty();
        };
    }

    // ---------- 表示・保存 ----------

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        LoadRows();
        // 列の幅の合計からちょうど入る幅（余白 24px）にし、高さは最大にして FitChild で作業領域に収める
        int width = EditGrid.TotalWidth(_kijunGrid) + SystemInformation.VerticalScrollBarWidth
            + (Width - ClientSize.Width) + 24;
        _main.FitChild(this, width, int.MaxValue, true);
        ActiveControl = _tabs;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // 保存していない編集がある時だけ聞く。「いいえ」ならそのまま閉じ、保存していない値は捨てる。
        // 「はい」で保存に失敗した時は閉じない
        if (_dirty && e.CloseReason == CloseReason.UserClosing
            && MessageBox.Show(this, "保存していない編集があります。保存しますか？", Text,
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question) is var dialog)
        {
            // When `Save` fails or rejects input, `_dirty` stays true, because only a successful
            // save reaches `LoadRows`. The close is then cancelled. Other close reasons close
            // without asking.
            if (dialog == DialogResult.Yes)
                Save();
            if (dialog == DialogResult.Cancel || dialog == DialogResult.Yes && _dirty)
                e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    private bool Confirm(string message) => MessageBox.Show(this, message, Text,
        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;

    private void LoadRows()
    {
        // Both lists are replaced with what the service returns, which drops unsaved edits and any
        // added rows.
        _kijun = _main.Services.RpciKijun.GetKijun();
        _shinba = _main.Services.RpciKijun.GetShinbaShift();
        SetDirty(false);
        ShowKijun();
        // The newcomer grid is always filled in full. Only the course grid is filtered, through
        // `ShowKijun`.
        _updating = true;
        _shinbaGrid.Rows.Clear();
        foreach (RpciShinbaShift row in RpciShinbaShift.Sorted(_shinba))
            _shinbaGrid.Rows.Add(NewShinbaRow(row));
        _updating = false;
        UpdateToolbar();
    }

    /// <summary>
    /// 競馬場の絞り込み。null は絞り込まない。"" は「全体」の行だけを表示する（「全体」だけが場コード ""）
    /// </summary>
    private string? FilterPlace => _place.SelectedIndex switch
    {
        > 0 and var i when i <= RpciKijunService.Places.Count => RpciKijunService.Places[i - 1].Code,
        > 0 => "",
        _ => null,
    };

    /// <summary>トラックの絞り込み（芝・ダート）。それ以外は絞り込まない</summary>
    private int? FilterType => _type.SelectedIndex > 0 ? _type.SelectedIndex - 1 : null;

    private void ShowKijun()
    {
        // Records the filter this build uses, so a failed filter change can be undone.
        _shownPlace = _place.SelectedIndex;
        _shownType = _type.SelectedIndex;
        string? place = FilterPlace;
        int? type = FilterType;
        _updating = true;
        _kijunGrid.Rows.Clear();
        // A place filter of "" keeps only pooled rows, and a null filter keeps every place. The
        // rows are sorted here, so rows added at the top take their sorted place on the next
        // build.
        foreach (RpciKijunRow row in RpciKijunRow.Sorted(
                     _kijun.Where(r => (place == null || r.PlaceCode == place) && (type == null || r.TrackType == type))))
            _kijunGrid.Rows.Add(NewKijunRow(row));
        _updating = false;
        UpdateToolbar();
    }

    private static string N(double v) => PyMath.Format(v, 2);
    /// <summary>
    /// Zero is shown as an empty cell, and `TryInt` reads an empty cell back as 0, so the two
    /// round-trip.
    /// </summary>
    private static string I(int v) => v == 0 ? "" : v.ToString(CultureInfo.InvariantCulture);

    private DataGridViewRow NewKijunRow(RpciKijunRow row)
    {
        DataGridViewRow grid = new() { Tag = row };
        grid.CreateCells(_kijunGrid);
        // A pooled row shows `PooledPlace` so the combo can display it as 全体.
        grid.Cells[0].Value = row.IsPooled ? PooledPlace : row.PlaceCode;
        // A track type other than 0 or 1, such as the -1 given to new rows, leaves the cell empty.
        // `Commit` then rejects it until a track is chosen.
        grid.Cells[1].Value = row.TrackType is 0 or 1 ? row.TrackType.ToString(CultureInfo.InvariantCulture) : null;
        grid.Cells[2].Value = I(row.Kyori);
        grid.Cells[3].Value = row.UchiSoto is { } u ? u.ToString(CultureInfo.InvariantCulture) : NoUchiSoto;
        grid.Cells[4].Value = I(row.Races);
        double[] values = [row.VeryHigh, row.High, row.Median, row.Slow, row.VerySlow];
        // The value order matches the five value columns added after レース数 in `SetupGrids`.
        for (int i = 0; i < ValueCount; i++)
            grid.Cells[FirstValueCol + i].Value = N(values[i]);
        return grid;
    }

    private DataGridViewRow NewShinbaRow(RpciShinbaShift row)
    {
        DataGridViewRow grid = new() { Tag = row };
        grid.CreateCells(_shinbaGrid);
        grid.Cells[ShinbaTypeCol].Value = row.TrackType is 0 or 1 ? row.TrackType.ToString(CultureInfo.InvariantCulture) : null;
        grid.Cells[ShinbaKyoriCol].Value = row.Kyori is { } k ? k.ToString(CultureInfo.InvariantCulture) : "";   // 距離が空 = 芝ダ全体
        grid.Cells[ShinbaRacesCol].Value = I(row.Races);
        grid.Cells[ShinbaShiftCol].Value = N(row.Shift);
        return grid;
    }

    private void UpdateToolbar()
    {
        if (_save == null)
            return;   // ツールバーを作る前に呼ばれた時
        _save.Enabled = _cancel.Enabled = _dirty;
        // The filters act only on the course grid, so they are disabled on the newcomer tab.
        _place.Enabled = _type.Enabled = OnKijunTab;
        // The count is for the rows shown, so on the course tab it excludes rows hidden by the
        // filter.
        int count = OnKijunTab ? _kijunGrid.Rows.Count : _shinbaGrid.Rows.Count;
        _info.Text = $"{count} 行" + (_dirty ? "（未保存）" : "");
    }

    private void MarkDirty() => SetDirty(true);

    private void SetDirty(bool dirty)
    {
        _dirty = dirty;
        Text = dirty ? "ペースの基準 *" : "ペースの基準";
        UpdateToolbar();
    }

    /// <summary>
    /// 編集中のセルを確定して、2つの表の値を行のデータに写す
    /// </summary>
    private bool Commit()
    {
        // Ends any cell still being typed in, so its text is included in the values read below.
        _kijunGrid.EndEdit();
        _shinbaGrid.EndEdit();
        // Rows checked before a rejected cell have already been written back into their objects.
        foreach (DataGridViewRow grid in _kijunGrid.Rows)
        {
            RpciKijunRow row = (RpciKijunRow)grid.Tag!;
            // An unchosen combo cell holds null, which fails this pattern.
            if (grid.Cells[0].Value is not string place)
                return Reject(0, _kijunGrid, grid.Cells[0], "競馬場を選択してください（競馬場をまとめた行は「全体」）");
            if (grid.Cells[1].Value is not string type)
                return Reject(0, _kijunGrid, grid.Cells[1], "芝・ダートを選択してください");
            // An empty distance reads as 0 through `TryInt` and is rejected, so distance is
            // required. 1600 passes, while 0 and -5 fail.
            if (!TryInt(grid.Cells[2].Value, out int kyori) || kyori <= 0)
                return Reject(0, _kijunGrid, grid.Cells[2], "距離は 1600 のように入力してください");
            // An empty race count is allowed and stored as 0.
            if (!TryInt(grid.Cells[4].Value, out int races))
                return Reject(0, _kijunGrid, grid.Cells[4], "レース数は整数で入力してください（無ければ空）");
            double[] values = new double[ValueCount];
            // `TryDouble` does not accept empty text, so all five RPCI values are required.
            for (int i = 0; i < ValueCount; i++)
                if (!TryDouble(grid.Cells[FirstValueCol + i].Value, out values[i]))
                    return Reject(0, _kijunGrid, grid.Cells[FirstValueCol + i], "RPCI の値を 53.02 のように入力してください");
            row.PlaceCode = place == PooledPlace ? "" : place;
            row.TrackType = int.Parse(type, CultureInfo.InvariantCulture);
            row.Kyori = kyori;
            row.UchiSoto = grid.Cells[3].Value is string t and not NoUchiSoto
                ? int.Parse(t, CultureInfo.InvariantCulture) : null;
            row.Races = races;
            row.VeryHigh = values[0];
            row.High = values[1];
            row.Median = values[2];
            row.Slow = values[3];
            row.VerySlow = values[4];
        }
        foreach (DataGridViewRow grid in _shinbaGrid.Rows)
        {
            RpciShinbaShift row = (RpciShinbaShift)grid.Tag!;
            if (grid.Cells[0].Value is not string type)
                return Reject(1, _shinbaGrid, grid.Cells[0], "芝・ダートを選択してください");
            // `Convert.ToString` of a null cell gives "", which means a row for the whole track
            // type.
            string kyoriText = Convert.ToString(grid.Cells[1].Value)!.Trim();
            int kyori = 0;
            // An empty text skips the parse, and `kyori` stays 0 but is not used.
            if (kyoriText != "" && (!TryInt(kyoriText, out kyori) || kyori <= 0))
                return Reject(1, _shinbaGrid, grid.Cells[1], "距離は 1600 のように入力してください（芝ダ全体の行は空）");
            if (!TryInt(grid.Cells[2].Value, out int races))
                return Reject(1, _shinbaGrid, grid.Cells[2], "レース数は整数で入力してください（無ければ空）");
            if (!TryDouble(grid.Cells[3].Value, out double shift))
                return Reject(1, _shinbaGrid, grid.Cells[3], "ずれを 3.79 のように入力してください");
            row.TrackType = int.Parse(type, CultureInfo.InvariantCulture);
            row.Kyori = kyoriText == "" ? null : kyori;
            row.Races = races;
            row.Shift = shift;
        }
        return true;
    }

    /// <summary>入力の誤りを知らせる（タブも入力している表へ移す）</summary>
    private bool Reject(int tab, DataGridView grid, DataGridViewCell cell, string message)
    {
        // Moves to the tab holding the bad cell before `EditGrid.Reject` points at it. The result
        // is what `Commit` returns.
        _tabs.SelectedIndex = tab;
        return EditGrid.Reject(grid, cell, message, Text);
    }

    private static bool TryInt(object? value, out int result)
    {
        // Surrounding spaces are ignored, so " 1600 " gives 1600 and "   " gives 0.
        string text = Convert.ToString(value)!.Trim();
        result = 0;
        // Empty text counts as success with 0, while text such as "16a" fails.
        return text == "" || int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    private static bool TryDouble(object? value, out double result) =>
        double.TryParse(Convert.ToString(value)!.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);

    // ---------- ツールバーの動作 ----------

    /// <summary>絞り込みを変えたら、変更を確定して表示し直す。入力が直っていなければ戻す</summary>
    private void OnFilterChanged()
    {
        if (_updating)
            return;
        // `ShowKijun` clears the grid, so edits in the visible rows must be copied into `_kijun`
        // first, or they would be lost.
        if (!Commit())
        {
            // The guard stops the combo changes below from calling this method again.
            _updating = true;
            _place.SelectedIndex = _shownPlace;
            _type.SelectedIndex = _shownType;
            _updating = false;
            return;
        }
        ShowKijun();
    }

    /// <summary>今の絞り込みに合わせた行（場やトラックを絞っている時は、それを入れておく）を最初に追加する</summary>
    private void AddRow()
    {
        // Existing rows must pass the checks before a new row is inserted above them.
        if (!Commit())
            return;
        DataGridView grid;
        DataGridViewRow row;
        if (OnKijunTab)
        {
            string? place = FilterPlace;
            RpciKijunRow add = new()
            {
                PlaceCode = place ?? "",
                TrackType = FilterType ?? -1,
                UchiSoto = string.IsNullOrEmpty(place) ? null : 0,   // 場を絞っていない時と「全体」の行は内外なし
            };
            // The row joins the list at once, so it survives filter changes and is saved unless
            // deleted.
            _kijun.Add(add);
            grid = _kijunGrid;
            row = NewKijunRow(add);
            if (place == null)
                row.Cells[0].Value = null;              // 絞り込んでいなければ場は空にする
        }
        else
        {
            RpciShinbaShift add = new() { TrackType = -1 };
            _shinba.Add(add);
            grid = _shinbaGrid;
            row = NewShinbaRow(add);
        }
        // The insert is kept out of the change handler, and `MarkDirty` is called directly after
        // it.
        _updating = true;
        grid.Rows.Insert(0, row);
        _updating = false;
        MarkDirty();
        // Puts the cursor on the new row's first cell so the place, or the newcomer track, can be
        // chosen first.
        grid.CurrentCell = grid.Rows[0].Cells[0];
        grid.Focus();
    }

    private void DeleteRow()
    {
        DataGridView grid = OnKijunTab ? _kijunGrid : _shinbaGrid;
        DataGridViewRow? row = grid.CurrentRow;
        if (row == null)
            return;
        // Ends the edit so the confirmation text shows the cell's current value.
        grid.EndEdit();
        // Shows the first four cells: place, track, distance and inside/outside for a course row,
        // and every column for a newcomer row.
        string line = string.Join(" ", row.Cells.Cast<DataGridViewCell>().Take(4).Select(c => Convert.ToString(c.FormattedValue)!)).Trim();
        if (MessageBox.Show(this, $"この行を削除しますか？\n{line}", Text,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        // The object is removed from its backing list, so the next save no longer includes it.
        if (row.Tag is RpciKijunRow k)
            _kijun.Remove(k);
        if (row.Tag is RpciShinbaShift s)
            _shinba.Remove(s);
        grid.Rows.Remove(row);
        MarkDirty();
    }

    private void Save()
    {
        if (!Commit())
            return;
        // The checks run over the full lists after `Commit`. A non-null result is a message for
        // the user, and nothing is saved.
        string? error = RpciKijunService.Validate(_kijun, _shinba);
        if (error != null)
        {
            MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // If the write fails, the message has been shown and the edits and dirty state are kept.
        if (!Run(() => _main.Services.RpciKijun.SaveAll(_kijun, _shinba)))
            return;
        LoadRows();   // 並び順と「保存してある値」を読み直す（保存後は変更なし = 元に戻すも無効になる）
        _main.SetStatus("ペースの基準を保存しました。ハイ先行残り・スロー追込は、出走馬派生データを再計算すると変化します");
    }

    private void Cancel()
    {
        // Discards the text of a cell still being typed in before deciding whether anything is
        // dirty.
        _kijunGrid.CancelEdit();
        _shinbaGrid.CancelEdit();
        // When nothing is dirty, the values are reloaded without asking.
        if (_dirty && !Confirm("編集した値を破棄して、保存してある値を復元しますか？"))
            return;
        LoadRows();
    }

    private void ResetToBundled()
    {
        // Asks every time, even with no unsaved edits, because the stored values in the data
        // folder are replaced.
        if (!Confirm("データフォルダの基準を、アプリに同梱の基準表で置き換えます。この画面で変更した値は失われます。置き換えますか？"))
            return;
        if (!Run(_main.Services.RpciKijun.ResetToBundled))
            return;
        // Reloads both tables from the data the reset wrote and clears the dirty state.
        LoadRows();
        _main.SetStatus("ペースの基準をデフォルトに戻しました");
    }

    private bool Run(Action action)
    {
        // Only file access and permission errors are caught and reported. Other exceptions pass to
        // the caller. The same message is used for both saving and resetting.
        try
        {
            action();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"保存できませんでした。\n{e.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    private const int PlaceCol = 0;     // 競馬場の列（基準）
    private const int TypeCol = 1;      // トラック（芝ダート）の列（基準）
    private const int KyoriCol = 2;     // 距離の列（基準）
    private const int UchiSotoCol = 3;  // 内外の列（基準）
    private const int RacesCol = 4;     // レース数の列（基準）
    private const int FirstValueCol = 5; // かなりハイ 〜 かなりスロー の先頭（次から 5 つ）
    private const int ValueCount = 5;
    private const int ShinbaTypeCol = 0;    // 新馬のずれの表の TrackType の列
    private const int ShinbaKyoriCol = 1;   // 新馬のずれの表の Kyori の列（空 = 芝ダ全体）
    private const int ShinbaRacesCol = 2;   // 新馬のずれの表の Races の列
    private const int ShinbaShiftCol = 3;   // 新馬のずれの Shift の列
    private const string PooledPlace = "00"; // 「全体」= 場をまとめた行
    private const string NoUchiSoto = "-";   // 内外の値なし
    private const string All = "すべて";

    /// <summary>
    /// The codes "0" and "1" are parsed by `Commit` into `TrackType`, and `NewKijunRow` and
    /// `NewShinbaRow` write them back as text.
    /// </summary>
    private static readonly EditGrid.Item[] TypeItems =
    [
        new("0", "芝"),
        new("1", "ダ"),
    ];

    /// <summary>ツールバーのボタンを作る</summary>
    internal static ToolStripButton Button(string text, string tip, Action click, Image? image = null) =>
        ToolBars.Button(text, image, tip, click);
}
