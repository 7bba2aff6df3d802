using JvMlKeiba.Domain.Yosou;

namespace JvMlKeiba.Services;

/// <summary>過去レース予測のバックテスト済み判定キャッシュ。</summary>
public sealed class YosouBacktestCache
{
    /// <summary>バックテスト済みのレースキー。</summary>
    public HashSet<string> Keys { get; set; } = new(StringComparer.Ordinal);

    /// <summary>キャッシュ作成時のモデルディレクトリ。</summary>
    public string? ModelsDir { get; set; }

    /// <summary>レースキーごとのバックテスト用レース情報。</summary>
    public Dictionary<string, YosouBacktestRace> Races { get; } = new(StringComparer.Ordinal);
}
