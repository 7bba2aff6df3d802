using JvMlKeiba.Domain;

namespace JvMlKeiba.Store;

// レース一覧の自動の印の条件（YosouEligibilityRule）の設定。
public sealed partial class AppConfig
{
    /// <summary>レース一覧で自動で印を付ける条件</summary>
    public YosouEligibilityRule RaceAutoMarkRule { get; set; } = new();
}
