using System.Globalization;

namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// 予想解析（JV-Data MLDATA 形式）の「タイム」1行分。
/// </summary>
public sealed record MiningTime(int Umaban, double Time, double ErrorFaster, double ErrorSlower)
{
    /// <summary>表示用の文字列（秒が60以上なら "M:SS.ff"、それ以外は "秒.ff"、すべて InvariantCulture）。</summary>
    public string TimeText => Time >= 60
        ? $"{(int)(Time / 60)}:{(Time % 60).ToString("00.00", CultureInfo.InvariantCulture)}"
        : Time.ToString("0.00", CultureInfo.InvariantCulture);
}
