namespace JvMlKeiba.Domain;

/// 馬を調べるサイトの画面。
/// keibabook の検索は「馬名」で行う。
/// netkeiba は、馬コードで画面を開く URL がある。
public static class UmaWebLink
{
    /// keibabook の検索画面。馬名を入れて検索する。
    public const string KeibabookSearchUrl = "https://p.keibabook.co.jp/db/search/horse";
    /// <summary>
    /// This is the name of the form field that receives the horse name on the keibabook search
    /// screen.
    /// </summary>
    public const string KeibabookSearchField = "bamei";

    /// netkeiba の馬の画面。馬コードが空なら null を返す。
    public static string? NetkeibaUrl(string umaCode) =>
        string.IsNullOrEmpty(umaCode) ? null : "https://db.netkeiba.com/horse/" + umaCode;
}
