using JvMlKeiba.Controls;

namespace JvMlKeiba.App;

/// <summary>条件欄・ツールバーに置く日付欄を作る。</summary>
public static class DatePickers
{
    /// <summary>
    /// 日付欄（yyyy/MM/dd）。checkBox なら未指定にできる（Checked が false のとき未指定）。
    /// dropDown が false ならカレンダーを開かず上下ボタンで動かす。flat が false なら曜日を添える。
    /// endOfMonth なら今月の末日より先は選べない。
    /// </summary>
    public static DatePicker Create(bool checkBox = false, bool dropDown = true, bool flat = true, bool endOfMonth = false)
    {
        var picker = new DatePicker
        {
            ShowCheckBox = checkBox,
            ShowUpDown = !dropDown,
            WithWeekday = !flat,
        };
        // チェック欄付きは「指定なし」から始める（DateTimePicker はチェック済みで作られる）
        if (checkBox) picker.Checked = false;
        if (endOfMonth)
        {
            var today = DateTime.Today;
            // The limit is fixed when the picker is created. For example, a picker made on the
            // 10th of a 30-day month stops at the 30th.
            picker.MaxDate = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        }
        // Runs after every display option is set.
        picker.FitWidth();
        return picker;
    }
}
