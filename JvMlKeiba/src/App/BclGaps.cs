// net48 の BCL に無く Polyfill にも無い .NET のメンバーを、C# 14 の拡張メンバーとして補う（MonoWinFormsGaps の BCL 版）。
// 書式の付いた補間文字列は FormattableString として受け、指定の書式で文字列にする。
using System.Text;

// どのファイルからも見えるよう大域名前空間に置く（BitOperationsGaps と同じ）。
internal static class BclGaps
{
    /// <summary>
    /// Removing the key first keeps Add from throwing when the key already exists. For a new key,
    /// Remove simply finds nothing.
    /// </summary>
    extension<TKey, TValue>(System.Runtime.CompilerServices.ConditionalWeakTable<TKey, TValue> table) where TKey : class where TValue : class
    {
        /// <summary>.NET Core 2.0 の <c>ConditionalWeakTable.AddOrUpdate</c>。</summary>
        public void AddOrUpdate(TKey key, TValue value)
        {
            table.Remove(key);
            table.Add(key, value);
        }
    }

    /// <summary>
    /// The check is whether the Mono.Runtime type exists. Under Mono, the entry assembly's path is
    /// used instead of the process module.
    /// </summary>
    extension(Environment)
    {
        /// <summary>.NET 6 の <c>Environment.ProcessPath</c>。Mono では mono 自身ではなくアプリの exe（Process.Start で mono の下に走る）。</summary>
        public static string? ProcessPath => Type.GetType("Mono.Runtime") is null
            ? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
            : System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    /// <summary>
    /// FormattableString.ToString(provider) formats each hole with the given provider, so numbers
    /// and dates follow that culture.
    /// </summary>
    extension(string)
    {
        /// <summary>.NET 6 の <c>string.Create(IFormatProvider, ref DefaultInterpolatedStringHandler)</c>。</summary>
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }

    extension(string s)
    {
        /// <summary>.NET Core 2.0 の比較方法つき <c>Replace</c>。</summary>
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            // Ordinal comparison uses the built-in Replace. Any other comparison goes through the
            // IndexOf loop below.
            if (comparison == StringComparison.Ordinal) return s.Replace(oldValue, newValue);
            var sb = new StringBuilder();
            var start = 0;
            // The search restarts after each match, so inserted text is never searched again. For
            // example, "aAa" with "a" → "x" under OrdinalIgnoreCase gives "xxx".
            for (var i = s.IndexOf(oldValue, comparison); i >= 0; i = s.IndexOf(oldValue, start, comparison))
            {
                sb.Append(s, start, i - start).Append(newValue);
                start = i + oldValue.Length;
            }
            // The text after the last match is appended. With no match at all, this is the whole
            // string.
            return sb.Append(s, start, s.Length - start).ToString();
        }
    }

    extension(StringBuilder sb)
    {
        /// <summary>.NET 6 の書式つき <c>Append</c>。</summary>
        public StringBuilder Append(IFormatProvider? provider, FormattableString text) => sb.Append(text.ToString(provider));

        /// <summary>.NET 6 の書式つき <c>AppendLine</c>。</summary>
        public StringBuilder AppendLine(IFormatProvider? provider, FormattableString text) => sb.AppendLine(text.ToString(provider));
    }

    extension(Array)
    {
        /// <summary>.NET Core 2.0 の <c>Array.Fill</c>。</summary>
        public static void Fill<T>(T[] array, T value)
        {
            for (var i = 0; i < array.Length; i++) array[i] = value;
        }

        /// <summary>.NET 6 の全体を消す <c>Array.Clear</c>。</summary>
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    /// <summary>
    /// An empty span, or one made only of value, gives an empty slice. For example, [0, 1, 0]
    /// trimmed of 0 gives [1].
    /// </summary>
    extension<T>(Span<T> span) where T : IEquatable<T>
    {
        /// <summary>.NET 5 の <c>MemoryExtensions.Trim(Span&lt;T&gt;, T)</c>：前後の <paramref name="value"/> を除く。</summary>
        public Span<T> Trim(T value)
        {
            var start = 0;
            var end = span.Length;
            while (start < end && span[start].Equals(value)) start++;
            while (end > start && span[end - 1].Equals(value)) end--;
            return span.Slice(start, end - start);
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>.NET 5 の <c>ReferenceEqualityComparer</c>（参照が同じかで比べる）。</summary>
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        /// <summary>
        /// One shared instance, since the comparer holds no state.
        /// </summary>
        public static ReferenceEqualityComparer Instance { get; } = new();

        /// <summary>
        /// new hides the static object.Equals(object, object), which has the same signature.
        /// </summary>
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the identity hash and ignores any GetHashCode override,
        /// which matches the reference comparison in Equals.
        /// </summary>
        public int GetHashCode(object? obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj!);
    }
}
