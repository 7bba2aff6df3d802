/*
 * Reads an eight-digit month-day-hour-minute code: HasValue checks length, digits and month/day
 * ranges, and both formatters and ToDateTime gate on it, with ToDateTime taking the year from its
 * caller.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// <c>MMDDHHmm</c> (8 桁) 形式の月日時分コード値オブジェクト。成立時刻表示などで使う。
/// </summary>
public readonly struct Mdhm
{
    private readonly string _code;

    public Mdhm(string code) => _code = code;

    /// <summary>生の JV-Data 値。null を "" に正規化する。</summary>
    public string Code => _code ?? "";

    /// <summary>8 桁数字かつ月 1〜12・日 1〜31 の妥当な値。</summary>
    public bool HasValue
    {
        get
        {
            if (Code.Length != 8 || !VoUtil.IsAllDigits(Code)) return false;
            int m = VoUtil.ToInt(VoUtil.Sub(Code, 0, 2));
            int d = VoUtil.ToInt(VoUtil.Sub(Code, 2, 2));
            // Only months and days are bounded here, so "02311200" or "01012599" still count as
            // valid, and ToS shows them as they stand.
            return m >= 1 && m <= 12 && d >= 1 && d <= 31;
        }
    }

    /// <summary>"MM/dd HH:mm" 形式の表示文字列。未確定の場合は空文字。</summary>
    public string ToS() => HasValue
        ? $"{VoUtil.Sub(Code, 0, 2)}/{VoUtil.Sub(Code, 2, 2)} {VoUtil.Sub(Code, 4, 2)}:{VoUtil.Sub(Code, 6, 2)}"
        : "";

    /// <summary>"HH:mm" 表示部分のみ。未確定の場合は空文字。</summary>
    public string ToTimeS() => HasValue ? VoUtil.Sub(Code, 4, 2) + ":" + VoUtil.Sub(Code, 6, 2) : "";

    /// <summary>
    /// コードには年が含まれないため、表示用コンテキストから別途渡す。
    /// 月日時分をローカル <see cref="System.DateTime"/> に変換する。不正な場合は <c>default</c>。
    /// </summary>
    public System.DateTime ToDateTime(int year)
    {
        // A year of 0 is rejected because DateTime requires 1 or more.
        if (!HasValue || year == 0) return default;
        int mo = VoUtil.ToInt(VoUtil.Sub(Code, 0, 2));
        int d = VoUtil.ToInt(VoUtil.Sub(Code, 2, 2));
        int h = VoUtil.ToInt(VoUtil.Sub(Code, 4, 2));
        int mi = VoUtil.ToInt(VoUtil.Sub(Code, 6, 2));
        if (mo == 0 || d == 0) return default;
        try
        {
            // Impossible dates and times such as February 31 or hour 25 make this constructor
            // throw, and the catch turns that into default.
            return new System.DateTime(year, mo, d, h, mi, 0, System.DateTimeKind.Local);
        }
        catch (System.ArgumentOutOfRangeException)
        {
            return default;
        }
    }
}
