/*
 * Builds the DataGridView and its columns used for direct value editing, with widths measured from
 * sample text in the grid's font, and reports invalid cells by selecting them and showing a
 * warning.
 */
namespace JvMlKeiba.App;

/// <summary>
/// 値を直接書き換える表（DataGridView）の共通の作り。数値の列・選択肢の列、文字数からの列幅、
/// 入力の誤りの知らせ方をそろえる。
/// </summary>
internal static class EditGrid
{
    /// <summary>選択肢 1 つ。セルの値は <see cref="Code"/>、表示は <see cref="Text"/>。</summary>
    public sealed record Item(string Code, string Text);

    /// <summary>行の追加・削除はツールバーから行う表。セルを選んで打ち込むと編集になる。</summary>
    public static DataGridView Create() => new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.CellSelect,
        EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
        BackgroundColor = SystemColors.Window,
    };

    /// <summary>半角 chars 文字ぶんの幅（余白込み）。</summary>
    public static int Half(DataGridView grid, int chars) => Measure(grid, new string('0', chars));

    /// <summary>全角 chars 文字ぶんの幅（余白込み）。</summary>
    public static int Full(DataGridView grid, int chars) => Measure(grid, new string('永', chars));

    /// <summary>
    /// Rendered width of the sample plus 8 logical pixels of padding scaled to the grid's DPI; for
    /// example, Half(grid, 4) measures "0000".
    /// </summary>
    private static int Measure(DataGridView grid, string sample) =>
        TextRenderer.MeasureText(sample, grid.Font).Width + grid.LogicalToDeviceUnits(8);

    /// <summary>数値を打ち込む列（右寄せ、並べ替えなし）。</summary>
    public static DataGridViewTextBoxColumn NumberColumn(string header, int width) => new()
    {
        HeaderText = header,
        Width = width,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight },
    };

    /// <summary>選択肢から選ぶ列。幅は全角 fullChars 文字とドロップダウンのボタン。</summary>
    public static DataGridViewComboBoxColumn ComboColumn(DataGridView grid, string header, int fullChars, params IEnumerable<Item> items)
    {
        // The width adds the vertical scroll bar width as room for the drop-down button.
        var column = new DataGridViewComboBoxColumn
        {
            HeaderText = header,
            Width = Full(grid, fullChars) + SystemInformation.VerticalScrollBarWidth,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
            FlatStyle = FlatStyle.Flat,
            ValueMember = nameof(Item.Code),
            DisplayMember = nameof(Item.Text),
        };
        // The items are copied into a list used as the data source; with ValueMember Code and
        // DisplayMember Text, the cell holds the code and shows the text.
        column.DataSource = items.ToList();
        return column;
    }

    /// <summary>見えている列の幅の合計（行見出しと枠を含む）。</summary>
    public static int TotalWidth(DataGridView grid) =>
        grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Sum(c => c.Width)
        + (grid.RowHeadersVisible ? grid.RowHeadersWidth : 0) + 2;

    /// <summary>誤りのあるセルを選んで知らせる。常に false（保存を止める）。</summary>
    public static bool Reject(DataGridView grid, DataGridViewCell cell, string message, string caption)
    {
        // Selecting and focusing first leaves the offending cell current behind the warning, which
        // is owned by the grid's form.
        grid.CurrentCell = cell;
        grid.Focus();
        MessageBox.Show(grid.FindForm(), message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Always false, so a validating caller can return the result directly to abort the save.
        return false;
    }
}
