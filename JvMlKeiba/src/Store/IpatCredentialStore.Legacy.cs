namespace JvMlKeiba.Store;

public static partial class IpatCredentialStore
{
    /// <summary>
    /// 口座が 1 つだったころの認証情報があれば、口座として登録し直して消す。口座がまだ無ければ既定の口座にする。
    /// 一度済んでいれば（古い認証情報が無ければ）何もしない。
    /// </summary>
    public static void MigrateLegacy(AppConfig config)
    {
        var legacy = ReadBlob(LegacyTarget);
        if (legacy == null) return;
        var credential = Decode(legacy);
        if (!credential.IsEmpty)
        {
            var account = new IpatAccount { Id = Guid.NewGuid().ToString("N"), Name = $"口座{config.IpatAccounts.Count + 1}" };
            Write(account.Id, credential);
            config.IpatAccounts = [.. config.IpatAccounts, account];
            if (string.IsNullOrEmpty(config.IpatAccountId)) config.IpatAccountId = account.Id;
            config.Save();
        }
        DeleteBlob(LegacyTarget);
    }
}
