/*
 * Turns a fetched JV-Link file name into a pair: the record kind's name and a readable period.
 * Describe cuts fixed character positions from the bare file name, and Period builds Japanese
 * year, month and day text from them. Period drops to coarser precision, or to an empty string,
 * when parts cannot be read.
 */
using System.Globalization;
using JvMlKeiba.Store;

namespace JvMlKeiba.Jv;

/// <summary>
/// 取得ファイルの命名を読む。
///
/// 先頭2文字がレコード種別ID(RecordKinds)、3文字目が区分、4文字目が保存区分、
/// 5〜12文字目が年月日(月・日が"99"なら年・月単位)。
/// </summary>
public static class JvFileName
{
    /// <summary>
    /// レコード種別の名前と期間(読める文字列)の組。短すぎる名前はnull
    /// </summary>
    public static ValueTuple<string, string>? Describe(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return null;
        }

        // The directory part is dropped before the length check, so a long path around a short
        // name still returns null.
        var name = Path.GetFileName(fileName.Trim());
        if (name.Length < 12)
        {
            return null;
        }

        var tag = name[..2];
        var kubun = name[2];
        var save = name[3];
        var date = name.Substring(4, 8);
        // An unknown tag falls back to the raw two-character tag instead of failing.
        return (RecordKinds.Find(tag)?.Name ?? tag, Period(kubun, save, date));
    }

    /// <summary>
    /// 8桁の年月日を読める文字列にする。読めなければ空文字
    /// </summary>
    private static string Period(char kubun, char save, string target)
    {
        // NumberStyles.None rejects signs and spaces, so a year field containing a space gives "".
        if (!int.TryParse(target[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var year))
        {
            return "";
        }

        // Category 'X' always gives an empty period, even when the year is valid.
        if (kubun == 'X')
        {
            return "";
        }

        var month = target.Substring(4, 2);
        var day = target.Substring(6, 2);
        // A month of "99" means a yearly file, so only the year is shown.
        if (month == "99")
        {
            return $"{year}年";
        }

        if (!int.TryParse(month, NumberStyles.None, CultureInfo.InvariantCulture, out var mon) ||
            mon is < 1 or > 12)
        {
            return "";
        }

        // Save category 'M' or a day of "99" gives year and month only.
        if (save == 'M' || day == "99")
        {
            return $"{year}年{mon}月";
        }

        // An unreadable or out-of-range day falls back to year and month instead of "". The day is
        // not checked against the month's length, so 31 passes for any month.
        return !int.TryParse(day, NumberStyles.None, CultureInfo.InvariantCulture, out var d) ||
               d is < 1 or > 31
            ? $"{year}年{mon}月"
            : $"{year}年{mon}月{d}日";
    }
}
