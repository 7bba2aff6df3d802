/*
 * Builds search text boxes sized to hold a given number of characters, with the IME mode set per
 * kind of input.
 */
namespace JvMlKeiba.App;

/// <summary>
/// 検索条件の文字欄。名前は全角（IME をひらがなで開く）、コードは半角（IME を使わない）で、
/// 欄の幅は文字数ぶん。
/// </summary>
public static class ConditionText
{
    /// <summary>全角 chars 文字ぶんの欄（馬名・騎手名など）。right は右の余白。</summary>
    public static TextBox Full(int chars, int right = 2) => Create(chars, '＿', ImeMode.Hiragana, right);

    /// <summary>半角 chars 文字ぶんの欄（コード・番号）。right は右の余白。</summary>
    public static TextBox Half(int chars, int right = 2) => Create(chars, '0', ImeMode.Disable, right);

    private static TextBox Create(int chars, char sample, ImeMode ime, int right)
    {
        var box = new TextBox { ImeMode = ime, Margin = new Padding(0, 3, right, 3) };
        // Width is the measured width of chars copies of the sample character, with at least one
        // copy, plus 8 pixels for the border and inner padding.
        box.Width = TextRenderer.MeasureText(new string(sample, Math.Max(chars, 1)), box.Font).Width + 8;
        return box;
    }
}
