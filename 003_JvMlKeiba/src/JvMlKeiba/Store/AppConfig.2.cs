using JvMlKeiba.App;
using JvMlKeiba.Domain;

namespace JvMlKeiba.Store;

// 他の画面・機能が持つ型の設定（その型と一緒にビルドに入る）。
public sealed partial class AppConfig
{
    /// <summary>「一覧」画面の利用者定義タブ</summary>
    public List<EntriesUserTab>? EntriesUserTabs { get; set; } = new();

    /// <summary>レース一覧で自動で印を付ける条件</summary>
    public YosouEligibilityRule RaceAutoMarkRule { get; set; } = new();

    /// <summary>IPAT の口座（名前と Id。暗証番号などは IpatCredentialStore が別に持つ）</summary>
    public List<IpatAccount> IpatAccounts { get; set; } = new();
}
