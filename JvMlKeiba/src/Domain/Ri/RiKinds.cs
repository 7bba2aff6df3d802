/*
 * Maps each index kind to its display name, storage key, title, scale pair, database table and
 * table file name. Any kind other than Fi and Li falls back to the RI values. All lists the three
 * kinds in RI, FI, LI order.
 */
namespace JvMlKeiba.Domain.Ri;

/// <summary>
/// 指標の種類。表示名とファイル名と、換算表の値。
/// FI と LI は RI と向きが逆なので、換算表の先頭の値の符号を入れ替えている。
/// </summary>
public static class RiKinds
{
    public static string Name(this RiKind kind) => kind switch { RiKind.Fi => "FI", RiKind.Li => "LI", _ => "RI" };

    /// <summary>計算結果ファイル名・DB 列。</summary>
    public static string Key(this RiKind kind) => kind switch { RiKind.Fi => "fi", RiKind.Li => "li", _ => "ri" };

    public static string Title(this RiKind kind) => kind switch
    {
        RiKind.Fi => "FI（先行。残り 600m までの時計）",
        RiKind.Li => "LI（上がり。上がり3F）",
        _ => "RI"
    };

    /// <summary>換算表の値。</summary>
    public static (double Sign, double Span) ScaleOf(this RiKind kind)
        => kind switch { RiKind.Fi => (-1.5, 20), RiKind.Li => (-0.8, 12), _ => (60.0, 25) };

    public static readonly IReadOnlyList<RiKind> All = new[] { RiKind.Ri, RiKind.Fi, RiKind.Li };

    /// <summary>DB 上の計算結果テーブル名。</summary>
    public static string StoreName(this RiKind kind) => "race_uma_" + kind.Key();

    /// <summary>表を保存するファイル名。</summary>
    public static string TableFile(this RiKind kind) => kind.Key() + "_table.json";
}
