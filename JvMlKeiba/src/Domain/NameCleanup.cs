/*
 * Converts full-width letters, digits, symbols and spaces to their half-width forms and builds
 * lookup keys from names. ListName then drops every space, and ListKana additionally applies NFKC.
 */
using System.Text;

namespace JvMlKeiba.Domain;

/// <summary>一覧・検索用の名前の正規化。</summary>
/// <remarks>
/// 取り込んだ名前は全角・半角の表記がまちまちなので、検索で引けるように表記をそろえる。
///
/// Normalize は全角英数記号と全角スペースを半角にする共通の正規化。
///
/// ListName と ListKana は一覧と検索の引っかかりのキー。
/// </remarks>
public static class NameText
{
    /// <summary>全角スペース・全角英数記号を半角にする（カナは変えない）。</summary>
    public static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            // A null input returns an empty string, so callers always get a non-null result.
            return s ?? "";
        }
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (c == '　')
            {
                sb.Append(' ');
            }
            else if (c is >= '！' and <= '～')
            {
                // Full-width forms U+FF01–U+FF5E sit exactly 0xFEE0 above ASCII 0x21–0x7E, so 'Ａ'
                // (U+FF21) becomes 'A' (U+0041).
                sb.Append((char)(c - 0xFEE0));
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>検索・一覧で引っかかる名前のキー（半角に直し、半角スペースを詰める）。</summary>
    public static string ListName(this string s)
    {
        // Full-width spaces become half-width first, so both kinds are removed.
        return Normalize(s).Replace(" ", "").Trim();
    }

    /// <summary>カナ名のキー（半角に直したうえで、互換文字を NFKC でそろえる）。</summary>
    public static string ListKana(this string? s) =>
        string.IsNullOrEmpty(s) ? "" : Normalize(s).Normalize(NormalizationForm.FormKC).Trim();
}
