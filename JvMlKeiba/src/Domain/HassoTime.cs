namespace JvMlKeiba.Domain;

/// <summary>
/// 発走時刻コード (4 桁 HHmm) の値オブジェクト。<c>"0000"</c> は未確定を
/// 意味するため <see cref="HasValue"/> で必ず先に判定すること。
/// </summary>
public readonly struct HassoTime
{
    private readonly string _code;

    public HassoTime(string code) => _code = code;

    /// <summary>生の JV-Data 値。null を "" に正規化する。</summary>
    public string Code => _code ?? "";

    /// <summary>
    /// 有効な発走時刻。4 桁が揃っていない場合と値なし (<c>"0000"</c>) の場合はいずれも
    /// 未確定扱い。
    /// </summary>
    public bool HasValue => Code.Length == 4 && VoUtil.IsAllDigits(Code) && Code != "0000";

    /// <summary>時 (コードの先頭 2 桁)。未確定の場合は 0。</summary>
    public int Hour => HasValue ? VoUtil.ToInt(VoUtil.Sub(Code, 0, 2)) : 0;

    /// <summary>分 (コードの末尾 2 桁)。未確定の場合は 0。</summary>
    public int Minute => HasValue ? VoUtil.ToInt(VoUtil.Sub(Code, 2, 2)) : 0;

    /// <summary>"HH:mm" 形式の表示文字列。未確定の場合は空文字。</summary>
    public string ToS() => HasValue ? $"{Hour:D2}:{Minute:D2}" : "";

    /// <summary>
    /// 開催日とひと組にして local DateTime を得る。未確定の場合、raceDate が不正な場合、
    /// 日時として成立しない場合は <c>default(DateTime)</c> を返す。
    /// <para>
    /// <c>DateTimeKind.Local</c> 固定。
    /// </para>
    /// </summary>
    public System.DateTime ToDateTime(string raceDate)
    {
        // "0000", short codes and non-digit codes all return default. Callers must compare against
        // default(DateTime).
        if (!HasValue) return default;
        if (raceDate == null || raceDate.Length < 8) return default;
        // Only the first 8 characters are checked, so a longer string is accepted and its tail is
        // ignored.
        if (!VoUtil.IsAllDigits(VoUtil.Sub(raceDate, 0, 8))) return default;

        int year = VoUtil.ToInt(VoUtil.Sub(raceDate, 0, 4));
        int month = VoUtil.ToInt(VoUtil.Sub(raceDate, 4, 2));
        int day = VoUtil.ToInt(VoUtil.Sub(raceDate, 6, 2));
        // Zero parts are rejected here. Other impossible dates, such as month 13 or day 30 of
        // month 02, throw below and return default.
        if (year == 0 || month == 0 || day == 0) return default;

        try
        {
            // HasValue does not range-check the hour or minute. "2560" passes it, so the
            // constructor throws and the catch returns default.
            return new System.DateTime(year, month, day, Hour, Minute, 0, System.DateTimeKind.Local);
        }
        catch (System.ArgumentOutOfRangeException)
        {
            return default;
        }
    }
}
