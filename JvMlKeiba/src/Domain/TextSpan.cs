/*
 * Finds which keywords in a comment text should be highlighted and returns their character ranges.
 * One regex alternates all keywords, longest first, and a lookup decides for each match whether it
 * is emphasized.
 */
namespace JvMlKeiba.Domain
{
    public readonly record struct TextSpan(int Start, int Length);

    public static class CommentHighlight
    {
        /// <summary>
        /// Entries marked false are matched only to consume text, so a longer phrase that begins
        /// with an emphasized keyword is not highlighted.
        /// </summary>
        private static readonly (string Keyword, bool Emphasis)[] Rules =
        {
            ("出遅れ", true),
            ("アオル", true),
            ("逃げ馬", false),
            ("逃げ残り", false),
            ("逃げた馬", false),
            ("逃げ", true),
            ("ハナ差", false),
            ("ハナ", true),
        };

        /// <summary>
        /// Longest-first order matters because regex alternation takes the first alternative that
        /// matches at a position, so the longer phrase wins over its prefix.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Pattern = new(
            string.Join("|", System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderByDescending(Rules, r => r.Keyword.Length),
                r => System.Text.RegularExpressions.Regex.Escape(r.Keyword))));

        private static readonly System.Collections.Generic.Dictionary<string, bool> Emphasis =
            System.Linq.Enumerable.ToDictionary(Rules, r => r.Keyword, r => r.Emphasis);

        public static System.Collections.Generic.List<TextSpan> Spans(string? text)
        {
            var spans = new System.Collections.Generic.List<TextSpan>();
            if (string.IsNullOrEmpty(text)) return spans;
            foreach (System.Text.RegularExpressions.Match match in Pattern.Matches(text))
                if (Emphasis[match.Value]) spans.Add(new TextSpan(match.Index, match.Length));
            return spans;
        }
    }
}
