namespace JvMlKeiba.Store;

/// <summary>IPAT の口座（設定ファイルに残すのは Id と名前だけ。認証情報は <see cref="IpatCredentialStore"/>）。</summary>
public sealed class IpatAccount
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>Id の口座。見つからなければ先頭の口座、口座が無ければ null。</summary>
    public static IpatAccount? Current(IReadOnlyList<IpatAccount>? accounts, string? id)
    {
        if (accounts == null || accounts.Count == 0) return null;
        return accounts.FirstOrDefault(a => a.Id == id) ?? accounts[0];
    }
}

/// <summary>IPAT の認証情報（INET-ID・加入者番号・暗証番号・P-ARS 番号）。</summary>
public sealed record IpatCredential(string InetId, string KanyushaNo, string Pin, string Pars)
{
    public static readonly IpatCredential Empty = new("", "", "", "");

    /// <summary>4 つとも入っている。</summary>
    public bool IsComplete => InetId != "" && KanyushaNo != "" && Pin != "" && Pars != "";

    /// <summary>4 つとも空。</summary>
    public bool IsEmpty => InetId == "" && KanyushaNo == "" && Pin == "" && Pars == "";
}
