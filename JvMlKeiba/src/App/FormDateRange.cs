/*
 * Modal dialog that asks for a start and end date and returns them as Date8 strings through
 * FromDate8 and ToDate8. By default it covers the last seven days up to today. The end date moves
 * to lastRaceDate when that date is later than today but within a year. SetRange can then restore
 * a previously used range, and OK refuses a start date after the end date.
 */
namespace JvMlKeiba.App;

public partial class FormDateRange : Form
{
    public FormDateRange(string title, string note, string? lastRaceDate = null)
    {
        InitializeComponent();
        AppIcon.Apply(this);

        Text = title;
        labelNote.Text = note;

        // Set before any Value is assigned, so every later date is checked against this upper
        // limit.
        dateFrom.MaxDate = DateTime.Today.AddYears(1);
        dateTo.MaxDate = DateTime.Today.AddYears(1);
        dateFrom.Value = DateTime.Today.AddDays(-7);

        var to = DateTime.Today;

        // For example, a race date three days ahead becomes the end date, while a past or
        // unparseable date leaves today.
        if (Domain.Date8.TryParse(lastRaceDate, out var last) && last > to && last <= dateTo.MaxDate)
            to = last;

        dateTo.Value = to;
    }

    /// <summary>
    /// 開始日と終了日を日付混じり文字列で返す。
    /// </summary>
    public string FromDate8 => Domain.Date8.ToDate8(dateFrom.Value);

    public string ToDate8 => Domain.Date8.ToDate8(dateTo.Value);

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        var preferred = tableRoot.GetPreferredSize(Size.Empty);
        // Fits the window to the layout's preferred size plus the form's 12 px padding on each
        // side.
        ClientSize = new Size(preferred.Width + Padding.Horizontal, preferred.Height + Padding.Vertical);
    }

    private void ButtonOk_Click(object? sender, EventArgs e)
    {
        // Only the dates are compared, so the time of day is ignored; on this error the dialog
        // stays open.
        if (dateFrom.Value.Date > dateTo.Value.Date)
        {
            MessageBox.Show(this, "開始日が終了日より後になっています。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

/// <summary>
/// 最後に使った期間を埋め込む。
/// </summary>
public void SetRange(string from8, string to8)
{
    // A value that cannot be parsed or falls outside the picker's range is ignored, and the
    // default stays.
    if (Domain.Date8.TryParse(from8, out var from) && from >= dateFrom.MinDate && from <= dateFrom.MaxDate)
        dateFrom.Value = from;

    if (Domain.Date8.TryParse(to8, out var to) && to >= dateTo.MinDate && to <= dateTo.MaxDate)
        dateTo.Value = to;
}
}
