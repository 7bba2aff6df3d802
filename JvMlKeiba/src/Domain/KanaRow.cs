/*
 * Classifies a kana string into one of ten gojūon rows. The result is an index that lines up with
 * Names.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// 馬名の kana から行を決める。
/// <para>
/// 行は（あ・か・さ・た・な・は・ま・や・ら・わ）に固定して、小書き文字と濁点半濁点つきも同じ行に入れる。
/// </para>
/// </summary>
public static class KanaRow
{
    public static readonly string[] Names = ["あ", "か", "さ", "た", "な", "は", "ま", "や", "ら", "わ"];

    /// <summary>
    /// The order of these strings must match Names, because the index of the matching string is the
    /// returned row.
    /// </summary>
    private static readonly string[] Rows = ["アイウエオァィゥェォヴ", "カキクケコガギグゲゴヵヶ", "サシスセソザジズゼゾ", "タチツテトダヂヅデドッ", "ナニヌネノ", "ハヒフヘホバビブベボパピプペポ", "マミムメモ", "ヤユヨャュョ", "ラリルレロ", "ワヰヱヲンヮ"];

    /// <summary>0 = あ行 … 9 = わ行。どの行にも入らなければ −1。</summary>
    public static int Of(string kana)
    {
        if (string.IsNullOrEmpty(kana)) return -1;
        // Only the first character is examined; a long-vowel mark, kanji or Latin letter in that
        // place yields -1.
        var c = kana[0];
        // Hiragana and katakana blocks are 0x60 apart, so the shift turns, for example, が into ガ.
        if (c is >= 'ぁ' and <= 'ゖ') c = (char)(c + 0x60);   // ひらがな → カタカナ
        for (int i = 0; i < Rows.Length; i++) if (Rows[i].IndexOf(c) >= 0) return i;
        return -1;
    }
}
