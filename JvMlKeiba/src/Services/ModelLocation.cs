/*
 * Decides which folder the prediction models are loaded from. The folder is either the bundled
 * models folder under the application base directory, or a named generation folder under the data
 * root's models folder. Dir falls back to the bundled folder whenever the chosen generation lacks
 * models.json. Use switches the generation and raises Changed only on a real change.
 */
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// 予想モデルの置き場。同梱のもの（<see cref="BundledDir"/>）と、
/// データの置き場（DataRoot）の models フォルダにある世代フォルダから選ぶ。
/// 選んだ世代のフォルダにモデルの一覧ファイルが無いときは、同梱のモデルを使う。
/// </summary>
public sealed class ModelLocation
{
    /// <summary>起動フォルダの models フォルダ（同梱のモデル）</summary>
    public string BundledDir { get; }

    /// <summary>世代フォルダのあるフォルダ（データの置き場の models フォルダ）</summary>
    public string GenerationsRoot { get; }

    /// <summary>選んだ世代（同梱のモデルのときは空）</summary>
    public string Generation { get; private set; }

    public ModelLocation(string bundledDir, string generationsRoot, string? generation)
    {
        BundledDir = bundledDir;
        GenerationsRoot = generationsRoot;
        // Null is normalised to an empty string, so every later comparison can test against "".
        Generation = generation ?? "";
    }

    public static ModelLocation OfConfig(AppConfig config) =>
        new(
            Path.Combine(AppContext.BaseDirectory, "models"),
            Path.Combine(config.DataRoot, "models"),
            config.ModelGeneration
        );

    /// <summary>世代フォルダのパス（空は起動フォルダの models フォルダ）</summary>
    public string DirOf(string generation) =>
        string.IsNullOrEmpty(generation)
            ? BundledDir
            : Path.Combine(GenerationsRoot, generation);

    /// <summary>モデルの一覧ファイル（models.json）があるかどうか</summary>
    public bool Exists(string generation) =>
        File.Exists(Path.Combine(DirOf(generation), "models.json"));

    /// <summary>使うフォルダ（選んだ世代のフォルダにモデルが無いときは同梱）</summary>
    public string Dir => Generation != "" && Exists(Generation) ? DirOf(Generation) : BundledDir;

    /// <summary>同梱のモデルを使っているかどうか</summary>
    public bool IsBundled => Dir == BundledDir;

    /// <summary>選んだ世代がなくなったかどうか（使われているのは同梱）</summary>
    public bool IsMissing => Generation != "" && !Exists(Generation);

    /// <summary>状態表示の「モデル」の欄に出す名</summary>
    public string DisplayName =>
        Generation == ""
            ? "同梱のモデル"
            : IsMissing
                ? "同梱のモデル（選択した世代 " + Generation + " がありません）"
                : Generation;

    /// <summary>使う世代が変わったとき</summary>
    public event Action? Changed;

    /// <summary>使う世代を変える（空は同梱）</summary>
    public void Use(string? generation)
    {
        var value = generation ?? "";
        // Null and "" are treated as the same value, so switching between them raises no event.
        if (value == Generation)
        {
            return;
        }
        Generation = value;
        // Generation is set before the event fires, so handlers that read Dir or DisplayName see
        // the new selection.
        Changed?.Invoke();
    }
}
