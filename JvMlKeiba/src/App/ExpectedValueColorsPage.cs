/*
 * Builds a settings page with one row per expected-value band. Each row has an upper-bound spinner
 * (or an "and above" label for the unbounded band), a colour swatch button and a "no colour"
 * checkbox. Load rebuilds the table and the private Row list from a band list; it runs at
 * construction with the current config and again when the restore-defaults button is clicked.
 * Bands reads the rows back, turning "no colour" into an empty colour string, and passes the
 * result through ExpectedValueColors.Normalize.
 */
using JvMlKeiba.Domain.Baken;

namespace JvMlKeiba.App;

/// <summary>
/// 設定「期待値の色」。オッズ画面の期待値ハイライトで塗る色を、期待値の帯ごとに選ぶ。
/// 行の並びは値の正規化だけで、<see cref="AppConfig.ExpectedValueBands"/> を正本にする。
/// </summary>
internal sealed class ExpectedValueColorsPage
{
    private readonly Control _owner;
    /// <summary>
    /// Four columns per row: the bound, the "未満" label, the swatch and the checkbox. Load adds
    /// exactly four controls per band so the rows line up.
    /// </summary>
    private readonly TableLayoutPanel _table = new() { AutoSize = true, ColumnCount = 4 };
    /// <summary>
    /// Kept in the same order as the table rows; Bands reads from this list, not from the controls
    /// in the table.
    /// </summary>
    private readonly List<Row> _rows = [];

    /// <summary>表示する部品（説明・表・「デフォルトに戻す」を縦に並べたもの）。</summary>
    public Control View { get; }

    /// <summary>
    /// A row with no spinner yields Upper null, and a ticked "no colour" yields Color "" whatever
    /// colour was last picked.
    /// </summary>
    public List<ExpectedValueBand> Bands => ExpectedValueColors.Normalize(
        [.. _rows.Select(r => new ExpectedValueBand { Upper = r.Upper is null ? null : (double)r.Upper.Value, Color = r.None.Checked ? "" : ExpectedValueColors.ToHex(r.Color) })]);

    public ExpectedValueColorsPage(Control owner, IReadOnlyList<ExpectedValueBand> current)
    {
        _owner = owner;
        // The bands are normalized before they are shown, so the rows appear in the order
        // Normalize returns.
        Load(ExpectedValueColors.Normalize(current));
        var revert = new Button { Text = "デフォルトに戻す", AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
        // Restoring defaults only rebuilds the rows; the defaults reach the caller only when it
        // reads Bands.
        revert.Click += (_, _) => Load(ExpectedValueColors.Default());
        var body = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        body.Controls.Add(new Label { AutoSize = true, UseMnemonic = false, MaximumSize = new Size(owner.LogicalToDeviceUnits(600), 0), Margin = new Padding(3, 0, 3, 8),
            Text = "オッズ画面の「期待値ハイライト」をクリックしたときに、オッズのセルの地を塗る色です。期待値＝予測モデルの組の確率 × オッズ（ワイド・複勝は低い方）。上の行から順に判定して、期待値が「未満」の値より小さい最初の行の色で塗ります。" });
        body.Controls.Add(_table);
        body.Controls.Add(revert);
        View = body;
    }

    private void Load(IReadOnlyList<ExpectedValueBand> bands)
    {
        _table.SuspendLayout();
        _table.Controls.Clear();
        _rows.Clear();
        for (var i = 0; i < bands.Count; i++)
        {
            var band = bands[i];
            var row = new Row { Color = ExpectedValueColors.Parse(band.Color) };
            Control upper;
            // The bound is clamped to the spinner's range of 0.05 to 100, so a stored 250 is shown
            // as 100 and 0 as 0.05, and Bands then returns the clamped value.
            if (band.Upper is { } value)
                upper = row.Upper = new NumericUpDown
                {
                    Minimum = 0.05m,
                    Maximum = 100m,
                    DecimalPlaces = 2,
                    Increment = 0.1m,
                    TextAlign = HorizontalAlignment.Right,
                    Value = (decimal)Math.Clamp(value, 0.05, 100d),
                    Width = _owner.LogicalToDeviceUnits(70),
                };
            else
                upper = new Label { Text = "それ以上", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };
            row.Swatch = new Button { Width = _owner.LogicalToDeviceUnits(60), Height = _owner.LogicalToDeviceUnits(24), FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Left };
            // An empty parsed colour means "no colour"; the checkbox state is taken before the
            // next line replaces the empty colour with white.
            row.None = new CheckBox { Text = "色なし", AutoSize = true, Checked = row.Color.IsEmpty, Anchor = AnchorStyles.Left };
            if (row.Color.IsEmpty) row.Color = Color.White; // 「色なし」のときも色選びの初期色を持たせる
            row.Swatch.Click += (_, _) =>
            {
                using var dialog = new ColorDialog { Color = row.Color, FullOpen = true };
                // Cancelling keeps the colour and checkbox as they are; picking a colour also
                // clears "no colour".
                if (dialog.ShowDialog(_owner) is not DialogResult.OK) return;
                row.Color = dialog.Color;
                row.None.Checked = false;
                PaintSwatch(row);
            };
            row.None.CheckedChanged += (_, _) => PaintSwatch(row);
            PaintSwatch(row);
            _table.Controls.Add(upper);
            // The unbounded row gets an empty label so that the second column is still filled.
            _table.Controls.Add(new Label { Text = row.Upper is null ? "" : "未満", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 3) });
            _table.Controls.Add(row.Swatch);
            _table.Controls.Add(row.None);
            _rows.Add(row);
        }
        _table.ResumeLayout();
    }

    private static void PaintSwatch(Row row)
    {
        // Row.Color is kept while "no colour" is ticked, so clearing the box shows the earlier
        // colour again.
        row.Swatch.BackColor = row.None.Checked ? SystemColors.Control : row.Color;
        row.Swatch.Text = row.None.Checked ? "－" : ""; // 「色なし」を見失わないように記号で示す
        row.Swatch.FlatAppearance.BorderColor = SystemColors.ControlDark;
    }

    private sealed class Row
    {
        /// <summary>
        /// Null for the unbounded band, which has a label instead of a spinner.
        /// </summary>
        public NumericUpDown? Upper;
        public Button Swatch = null!;
        public CheckBox None = null!;
        public Color Color;
    }
}
