/*
 * Scans a horse's race comments for late starts, slow dashes, trouble at the start and trouble
 * during the race, and returns the four findings as flags. Parse applies NFKC normalization before
 * matching, so full-width letters and digits match the half-width keywords. Late-start and dash
 * words are searched across the whole text. Start trouble and in-race trouble are judged
 * separately for each fragment between separators.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace JvMlKeiba.Domain;

/// <summary>
/// 出走馬のコメントがレース中の不利・出遅れを記録しているか。
///
/// <para>コメントは区切り文字で片に分け、次のものを数える:</para>
/// <list type="bullet">
///   <item><description>出遅れ・ダッシュが付かなかったことを表す語</description></item>
///   <item><description>スタートの不利、または片の先頭にある S 表記</description></item>
///   <item><description>区間名と影響の語が同じ片にあるもの</description></item>
///   <item><description>区間名が無くても数える影響の語（躓き・ヨレ）</description></item>
/// </list>
/// </summary>
public readonly record struct CommentFlags(bool Deokure, bool NoDash, bool StartDisadvantage, bool Disadvantage)
{
    static readonly string[] DeokureKeywords = ["出遅れ", "出負け", "立ち遅れ", "ゲートで後手"];
    static readonly string[] NoDashKeywords = ["ダッシュ付かず", "ダッシュつかず", "アオル", "アオる", "アオッ", "アオっ", "出脚鈍い"];
    // スタートの後に不利と書かれたもの。
    static readonly Regex StartDisadvantagePattern = new(@"スタート.*?不利");
    // 区切った片の先頭にある S 表記（S不利・S接触など）。
    static readonly Regex SShorthand = new(@"^S(?:不利|接触|挟|寄|塞|躓|ヨレ|前)");
    static readonly string[] InRacePhaseKeywords = ["前半", "後半", "向正面", "向こう正面", "向う正面", "1角", "2角", "3角", "4角", "1コーナー", "2コーナー", "3コーナー", "4コーナー", "直線", "ゴール手前", "ゴール前"];
    static readonly string[] DisadvantageActionKeywords = ["不利", "寄られ", "接触", "挟ま", "塞が", "躓", "つまづ", "つまず", "ヨレ"];
    // 区間名が無くても数える影響の語。
    static readonly string[] StandaloneInRaceKeywords = ["躓", "つまづ", "つまず", "ヨレ"];
    static readonly char[] Separators = ['/', ',', '、', '。'];

    /// <summary>コメントが条件に合う馬のセルの背景色。</summary>
    public static readonly System.Drawing.Color MatchedBackColor = System.Drawing.Color.FromArgb(0xFF, 0xE4, 0xEC);

    public bool IsAny => Deokure || NoDash || StartDisadvantage || Disadvantage;

    /// <summary>コメントがどれかの条件に合うか。</summary>
    public static bool Matches(string? comment) => Parse(comment)?.IsAny == true;

    /// <summary>
    /// <paramref name="additionalComment"/> と <paramref name="personalComment"/> を1行に合わせて解析する。
    /// どちらも無いときは null。
    /// </summary>
    public static CommentFlags? Parse(string? additionalComment, string? personalComment = null)
    {
        // Null comments and comments made only of spaces are dropped. When both are dropped, the
        // result is null, which Matches treats as no match.
        var texts = new[] {additionalComment, personalComment}.OfType<string>().Where(t => t.TrimEnd(' ').Length > 0).Select(t => t.Normalize(NormalizationForm.FormKC)).ToList();
        if (texts.Count == 0) return null;
        // Joining with '/' keeps the two comments in separate fragments, because '/' is also a
        // separator.
        var text = string.Join("/", texts);
        var parts = text.Split(Separators).Select(p => p.Trim()).ToList();
        var deokure = DeokureKeywords.Any(text.Contains);
        var noDash = NoDashKeywords.Any(text.Contains);
        var departure = parts.Any(IsStartDisadvantage) || parts.Any(p => SShorthand.IsMatch(p));
        // In-race trouble needs a section name and an effect word in the same fragment. '3角で不利'
        // counts, but '3角' and '不利' in different fragments do not.
        var disadvantage = parts.Any(p => InRacePhaseKeywords.Any(p.Contains) && HasAction(p));
        // Stumble and drift words count on their own only when no other trouble was found. For
        // example, 'スタートでヨレ' sets only the start flag.
        if (!disadvantage && !departure && StandaloneInRaceKeywords.Any(text.Contains)) disadvantage = true;
        return new CommentFlags(deokure, noDash, departure, disadvantage);
    }

    static bool HasAction(string part) => DisadvantageActionKeywords.Any(part.Contains);

    /// <summary>
    /// A fragment is start trouble when 不利 follows スタート, or when スタート appears together with any
    /// effect word.
    /// </summary>
    static bool IsStartDisadvantage(string part) => StartDisadvantagePattern.IsMatch(part) || (part.Contains("スタート") && HasAction(part));
}
