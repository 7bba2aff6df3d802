/*
 * Edits an ordered list of mark and comment template pairs in a two-column DataGridView, with
 * buttons alongside. Load replaces all rows from a list and blanks any mark not found in
 * RaceMarks. The buttons add, remove, move or reset rows in place. Templates commits any pending
 * cell edit and then reads the rows back in their displayed order. Nothing is stored here, so
 * callers read Templates to get the edited list.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>
/// レースごとの「定型文」（印とコメントの組）の一覧を編集する部品。
/// DataGridView＋追加／削除／上へ・下へ／デフォルトに戻す（<see cref="YosouMark.DefaultRaceTemplates"/>）で編集する。
/// </summary>
internal sealed class RaceCommentTemplatePage
{
    private readonly DataGridView _grid;

    /// <summary>定型文の一覧。列: 印（JvMlKeiba.Domain.Entities.YosouMark.RaceMarks）／コメント。</summary>
    public Control View { get; }

    /// <summary>並んでいる定型文（編集後の一覧。画面から呼ぶ）。</summary>
    public List<RaceCommentTemplate> Templates
    {
        get
        {
            // Commits the cell currently being edited, so text typed but not yet confirmed is
            // included in the result.
            _grid.EndEdit();
            return _grid.Rows.Cast<DataGridViewRow>()
                .Select(r => new RaceCommentTemplate(r.Cells[0].Value as string ?? "", r.Cells[1].Value as string ?? ""))
                .ToList();
        }
    }

    public RaceCommentTemplatePage(Control owner, IReadOnlyList<RaceCommentTemplate> current)
    {
        Button Button(string text) => new() { Text = text, AutoSize = true };

        _grid = new DataGridView
        {
            Width = owner.LogicalToDeviceUnits(520),
            Height = owner.LogicalToDeviceUnits(340),
            AllowUserToAddRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EditMode = DataGridViewEditMode.EditOnEnter,
        };
        // 印は空欄も選べるようにする（一覧にない印は空欄で読み込む）。
        var markColumn = new DataGridViewComboBoxColumn { HeaderText = "印", FillWeight = 18, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton, FlatStyle = FlatStyle.Flat };
        // The grid reports a data error for a combo cell whose value is not in Items, so the blank
        // entry is what makes the "" that Load writes for unknown marks valid.
        markColumn.Items.Add("");
        markColumn.Items.AddRange([.. YosouMark.RaceMarks]);
        var commentColumn = new DataGridViewTextBoxColumn { HeaderText = "コメント", FillWeight = 82 };
        _grid.Columns.AddRange(markColumn, commentColumn);
        Load(current);

        var add = Button("追加");
        add.Click += (_, _) =>
        {
            // A new row starts with the first mark and an empty comment; focus then moves to the
            // comment cell and editing begins there.
            var i = _grid.Rows.Add(YosouMark.RaceMarks[0], "");
            _grid.CurrentCell = _grid.Rows[i].Cells[1];
            _grid.BeginEdit(true);
        };
        var remove = Button("削除");
        // Does nothing when no row is current.
        remove.Click += (_, _) => { if (_grid.CurrentRow is { } r) _grid.Rows.Remove(r); };
        var up = Button("上へ");
        up.Click += (_, _) => Move(-1);
        var down = Button("下へ");
        down.Click += (_, _) => Move(1);
        var reset = Button("デフォルトに戻す");
        reset.Click += (_, _) => Load(YosouMark.DefaultRaceTemplates);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Controls = { add, remove, up, down, reset },
        };
        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
        };
        layout.Controls.Add(new Label
        {
            Text = "出馬表の「定型文」で選択する定型文です。選択すると印とコメントを両方設定します。並びがそのまま「定型文」の並びになります。",
            AutoSize = true,
            UseMnemonic = false,
            MaximumSize = new Size(owner.LogicalToDeviceUnits(600), 0),
            Margin = new Padding(3, 0, 3, 6),
        }, 0, 0);
        // The note is placed in the first cell and then spans both columns, so it sits above both
        // the grid and the buttons.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0)!, 2);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(buttons, 1, 1);
        View = layout;
    }

    private void Load(IEnumerable<RaceCommentTemplate> list)
    {
        // Clearing first makes Load replace the list, so a reset discards all edits.
        _grid.Rows.Clear();
        foreach (var t in list)
            _grid.Rows.Add(YosouMark.RaceMarks.Contains(t.Mark) ? t.Mark : "", t.Comment);
    }

    private void Move(int delta)
    {
        // Example: with rows A, B, C and B current, delta -1 gives i = 1 and j = 0, and the result
        // is B, A, C. Moving the first row up or the last row down returns without change.
        if (_grid.CurrentRow is not { } current) return;
        var i = current.Index;
        var j = i + delta;
        if (j < 0 || j >= _grid.Rows.Count) return;
        // Ends any edit before the row is detached, so text being typed in it is kept.
        _grid.EndEdit();
        _grid.Rows.RemoveAt(i);
        _grid.Rows.Insert(j, current);
        // Keeps the moved row current, so repeated clicks keep moving the same row.
        _grid.CurrentCell = _grid.Rows[j].Cells[0];
    }
}
