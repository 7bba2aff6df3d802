/*
 * Renders SVG icons embedded as manifest resources into bitmaps, using two caches. Find keeps the
 * parsed SvgDocument per (name, dark), and Draw keeps the rendered bitmap per (name, dark, size).
 * Theme.IsDark is read once per call, so switching themes makes later calls fill new entries
 * rather than reuse old ones.
 */
using System.Drawing;
using JvMlKeiba.Domain;
using Svg;

namespace JvMlKeiba.App;

/// <summary>
/// アプリに同梱した vscode-icons の SVG を描く。ダーク配色では暗い色を明るい色へ置き換えてから読む。
/// </summary>
public static class VsIcons
{
    /// <summary>
    /// Both dictionaries are touched only inside lock (Drawn) in Draw, because Find is called only
    /// from there.
    /// </summary>
    static readonly Dictionary<(string Name, bool Dark), SvgDocument?> Cache = new();
    static readonly Dictionary<(string Name, bool Dark, int Size), Bitmap> Drawn = new();

    /// <summary>
    /// 描いたビットマップを (名前・配色・サイズ) でキャッシュし、Draw はそのコピーを返す。
    /// 資源が見つからないときは空のビットマップを返す。
    /// </summary>
    public static Bitmap Draw(string name, int size)
    {
        var dark = Domain.Theme.IsDark;
        lock (Drawn)
        {
            if (!Drawn.TryGetValue((name, dark, size), out var icon))
            {
                var document = Find(name, dark);
                icon = document == null
                    ? new Bitmap(size, size)
                    : document.Draw(size, size);
                Drawn[(name, dark, size)] = icon;
            }
            // The copy lets callers dispose or change their bitmap without touching the cached
            // one.
            return new Bitmap(icon);
        }
    }

    // ライトの暗色帯をダークの明色へ置く。
    static readonly (string Svg, string Dark)[] DarkColors =
    {
        ("#212121", "#e4e8ef"),
        ("#005dba", "#6cb5ff"),
        ("#0077a0", "#5cc6e8"),
    };

    const string ResourcePrefix = "JvMlKeiba.vsicons.";
    static SvgDocument? Find(string name, bool dark)
    {
        // Null is cached too, so a missing resource is searched for only once per theme.
        if (Cache.TryGetValue((name, dark), out var document)) return document;

        document = null;
        using (var stream = typeof(VsIcons).Assembly.GetManifestResourceStream(ResourcePrefix + name + ".svg"))
        {
            if (stream != null)
            {
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                var markup = reader.ReadToEnd();
                // Substitution is plain text replacement in array order, so a later pair would
                // also rewrite colors produced by an earlier one.
                if (dark)
                    foreach (var pair in DarkColors)
                        markup = markup.Replace(pair.Svg, pair.Dark);
                document = SvgDocument.FromSvg<SvgDocument>(markup);
            }
        }
        Cache[(name, dark)] = document;
        return document;
    }
}
