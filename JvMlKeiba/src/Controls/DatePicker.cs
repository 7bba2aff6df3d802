/*
 * Extends DateTimePicker with a weekday suffix and a width that fits the text. Setting WithWeekday
 * always switches to a custom format. FitWidth measures a sample date in the current format, font
 * and culture, so call it after those and ShowCheckBox are set.
 */
namespace JvMlKeiba.Controls;

/// <summary>
/// アプリの日付欄。DateTimePicker に、曜日を添えるかどうか（<see cref="WithWeekday"/>）と、
/// 文字の幅に合わせた欄の幅（<see cref="FitWidth"/>）を足したもの。
/// </summary>
public class DatePicker : DateTimePicker
{
    private const string DateFormat = "yyyy/MM/dd";

    /// <summary>yyyy/MM/dd の後ろに (曜) を添える。</summary>
    public bool WithWeekday
    {
        // This reads true only in Custom format with exactly the weekday pattern. Any other custom
        // format reads false.
        get => Format == DateTimePickerFormat.Custom && CustomFormat == DateFormat + " (ddd)";
        set
        {
            Format = DateTimePickerFormat.Custom;
            CustomFormat = value ? DateFormat + " (ddd)" : DateFormat;
        }
    }

    /// <summary>いちばん長い日付が収まる幅にする（チェックボックス・ボタンの分を足す）。</summary>
    public void FitWidth()
    {
        // The sample date has a two-digit month and day, so the date digits take their full width.
        var sample = new DateTime(2026, 12, 31).ToString(Format == DateTimePickerFormat.Custom ? CustomFormat : DateFormat,
            System.Globalization.CultureInfo.CurrentCulture);
        // The width is the measured text plus one vertical scroll bar width and a fixed 16 px,
        // plus the menu check size and 4 px when the check box is shown.
        Width = TextRenderer.MeasureText(sample, Font).Width + SystemInformation.VerticalScrollBarWidth + 16
                + (ShowCheckBox ? SystemInformation.MenuCheckSize.Width + 4 : 0);
    }
}
