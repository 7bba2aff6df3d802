/*
 * A mutable value type that carries one cell's paint settings: alignment, bold and underline,
 * text, back and tint colors, line colors and line suppression, header look, and emphasis ranges.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>
/// 1 セルの見た目。描く直前に列の既定（<see cref="GridColumns.CellStyleOf"/>）から作り、
/// 値に応じて色・太字・線を書き換えてから <see cref="OddsGrid.PaintCell"/> に渡す。
/// 色が <see cref="Color.Empty"/> の項目はグリッドの既定（地・縞・見出し）のまま。
/// </summary>
public record struct CellStyle
{
    public HorizontalAlignment Align;
    public bool Bold;
    public bool Underline;

    /// <summary>文字色。</summary>
    public Color Text;

    /// <summary>地の色。</summary>
    public Color Back;

    /// <summary>地に重ねる半透明の色（列の縞など）。</summary>
    public Color Tint;

    /// <summary>右・下の罫線の色（仕切り線）。空なら通常の罫線。</summary>
    public Color RightLine;
    public Color BottomLine;

    /// <summary>右・下の罫線を引かない（隣のセルと続けて見せる）。</summary>
    public bool NoRightLine;
    public bool NoBottomLine;

    /// <summary>本体のセルを見出しの色で描く。</summary>
    public bool AsHeader;

    /// <summary>文字列のうち強調する範囲と、その色。</summary>
    public IReadOnlyList<TextSpan>? Emphasis;
    public Color EmphasisColor;

    /// <summary>
    /// All fields take their default values, so every color is Color.Empty and the alignment is
    /// HorizontalAlignment.Left, the enum's zero value.
    /// </summary>
    public static CellStyle Default => new();

    public static CellStyle Aligned(HorizontalAlignment align) => new() { Align = align };
}
