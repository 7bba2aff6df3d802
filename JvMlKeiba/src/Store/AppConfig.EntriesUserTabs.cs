using JvMlKeiba.App;

namespace JvMlKeiba.Store;

// 出馬表の利用者定義タブ（EntriesUserTab）の設定。
public sealed partial class AppConfig
{
    /// <summary>「一覧」画面の利用者定義タブ</summary>
    public List<EntriesUserTab>? EntriesUserTabs { get; set; } = new();
}
