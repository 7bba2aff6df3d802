using JvMlKeiba.Domain;

namespace JvMlKeiba.Store;

// 予想の判定（Decisions.cs）の型を持つ設定（その型と一緒にビルドに入る）。
public sealed partial class AppConfig
{
    /// <summary>レース一覧で自動で印を付ける条件</summary>
    public YosouEligibilityRule RaceAutoMarkRule { get; set; } = new();
}
