/*
 * Holds one IPAT account being edited on the options screen before it is saved, and checks the
 * whole edited list at once. Validate skips blank drafts and checks the rest in order. It stops at
 * the first error and returns that message; null means the list can be saved.
 */
using System.Text.RegularExpressions;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>オプション画面で編集中の IPAT 口座（保存前）。コンボボックスには口座名で出る。</summary>
public sealed class IpatAccountDraft
{
    /// <summary>
    /// Each new draft gets its own id at once: 32 hex digits with no hyphens ("N" format).
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    public IpatCredential Credential { get; set; } = IpatCredential.Empty;

    /// <summary>名前も認証情報も空（保存しない）。</summary>
    public bool IsBlank => Name.Trim() == "" && Credential.IsEmpty;

    /// <summary>
    /// The combo box shows this text, so an unnamed draft still gets a visible label.
    /// </summary>
    public override string ToString() => Name.Trim() == "" ? "（名前なし）" : Name.Trim();

    /// <summary>
    /// 保存前の検査。空でない口座は名前と 4 つの値がそろい、INET-ID は英数字 8 桁、加入者番号は数字 8 桁、
    /// 暗証番号と P-ARS 番号は数字 4 桁で、名前が重ならないこと。連携が有効なら口座が 1 つ以上あること。誤りがなければ null。
    /// </summary>
    public static string? Validate(IReadOnlyList<IpatAccountDraft> drafts, bool enabled)
    {
        // Names are trimmed before they are compared, and the comparison is ordinal. So "A "
        // clashes with "A", but "a" does not.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in drafts.Where(d => !d.IsBlank))
        {
            var name = d.Name.Trim();
            if (name == "") return "口座名を入力してください";
            if (!names.Add(name)) return $"口座名「{name}」が重なっています";
            var c = d.Credential;
            if (!c.IsComplete) return $"口座「{name}」の INET-ID・加入者番号・暗証番号・P-ARS 番号をすべて入力してください";
            if (!Regex.IsMatch(c.InetId, "^[0-9A-Za-z]{8}$")) return $"口座「{name}」の INET-ID は英数字 8 桁で入力してください";
            if (!Regex.IsMatch(c.KanyushaNo, "^[0-9]{8}$")) return $"口座「{name}」の加入者番号は数字 8 桁で入力してください";
            if (!Regex.IsMatch(c.Pin, "^[0-9]{4}$")) return $"口座「{name}」の暗証番号は数字 4 桁で入力してください";
            if (!Regex.IsMatch(c.Pars, "^[0-9]{4}$")) return $"口座「{name}」の P-ARS 番号は数字 4 桁で入力してください";
        }
        // Every non-blank draft that gets here has passed all checks and was added to names. A
        // list holding only blank drafts therefore fails when the link is enabled.
        if (enabled && names.Count == 0) return "IPAT 連携を有効にするには、口座を 1 つ以上登録してください";
        return null;
    }
}
