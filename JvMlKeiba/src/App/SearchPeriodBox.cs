/*
 * Combines a preset dropdown with optional start and end date pickers into one search-period
 * input. Item 0 means direct date entry. Any other item is a preset that Recalculate resolves
 * against today's date, filling and locking both pickers. Dropdown and picker changes all raise
 * Changed, and Dates recalculates before reading, so a preset always gives dates relative to the
 * current day.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>
/// 検索期間の入力欄. 期間プリセットと開始・終了の日付指定を一つにまとめたもの.
/// </summary>
internal sealed class SearchPeriodBox : FlowLayoutPanel
{
    /// <summary>先頭項目（日付で直接指定する）の表示文字列.</summary>
    private const string DatesText = "日付で指定";

    /// <summary>期間・日付の指定が変わったとき.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// DropDownList stops the user from typing a value, so the selection is always item 0 or an
    /// item of SearchPeriod.All.
    /// </summary>
    private readonly ComboBox _period = new() { DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 3, 6, 3) };
    private readonly Controls.DatePicker _from = DatePickers.Create(true, true);
    private readonly Controls.DatePicker _to = DatePickers.Create(true, true);

    public SearchPeriodBox()
	{
        AutoSize = true;
        WrapContents = false;
        Margin = Padding.Empty;
        _period.Items.Add(DatesText);
        foreach (var p in SearchPeriod.All)
            _period.Items.Add(p);
        // Index 0 makes direct date entry the initial state.
        _period.SelectedIndex = 0;
        // 先頭項目の文字幅に合わせてコンボボックスの幅を決める
        _period.Width = TextRenderer.MeasureText(DatesText, _period.Font).Width
            + SystemInformation.VerticalScrollBarWidth + 12;
        Controls.Add(_period);
        Controls.Add(_from);
        Controls.Add(new Label { Text = "〜", AutoSize = true, Margin = new Padding(3, 7, 3, 0) });
        Controls.Add(_to);
        // A preset change recalculates first, so listeners of Changed already see the filled-in
        // dates.
        _period.SelectedIndexChanged += (_, _) => { Recalculate(DateTime.Today); Changed?.Invoke(this, EventArgs.Empty); };
        _from.ValueChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _to.ValueChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
	}

    /// <summary>選択中の期間プリセット. 日付指定のときは空.</summary>
    public string Period => _period.SelectedIndex > 0 ? (string)_period.SelectedItem! : "";

    /// <summary>
    /// True when a preset is chosen or at least one date is checked; date entry with both dates
    /// unchecked counts as no value.
    /// </summary>
    public bool HasValue => Period != "" || _from.Checked || _to.Checked;

    /// <summary>(開始, 終了) を yyyyMMdd で返す. 期間プリセットは今日を起点に日付へ換算する.</summary>
    public (string From, string To) Dates
    {
        get
        {
            // Recalculating on each read refreshes a preset's dates if the day has changed since
            // the preset was chosen.
            Recalculate(DateTime.Today);
            return (_from.Checked ? Date8.ToDate8(_from.Value) : "", _to.Checked ? Date8.ToDate8(_to.Value) : "");
        }
    }

    /// <summary>期間・開始・終了を設定する. 未知の期間は日付指定として扱う.</summary>
    public void Set(string period, string? from, string? to)
    {
        // An unknown period falls back to item 0, and only then are from and to applied; for a
        // preset they are ignored and replaced by the resolved range.
        var i = SearchPeriod.IsKnown(period) ? _period.Items.IndexOf(period) : 0;
        _period.SelectedIndex = i;
        if (i == 0)
		{
            SetDate(_from, from);
            SetDate(_to, to);
		}
        // Setting SelectedIndex to its current value raises no SelectedIndexChanged, so this call
        // keeps the pickers' enabled state and dates in step in either case.
        Recalculate(DateTime.Today);
	}

    private static void SetDate(Controls.DatePicker d, string? date8)
    {
        // A null or unparsable value leaves the picker unchecked and its previous Value untouched.
        d.Checked = Date8.TryParse(date8, out var dt);
        if (d.Checked)
            d.Value = dt;
	}

    /// <summary>期間プリセットのときは日付欄を操作不可にし, 換算した日付を入れる.</summary>
    private void Recalculate(DateTime today)
	{
        var range = SearchPeriod.Resolve(Period, today);
        // The pickers are editable only when Resolve gives no range.
        _from.Enabled = _to.Enabled = range is null;
        if (range is (var f, var t))
		{
            (_from.Checked, _from.Value, _to.Checked, _to.Value) = (true, f, true, t);
		}
	}
}
