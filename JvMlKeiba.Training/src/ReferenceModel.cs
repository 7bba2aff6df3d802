/*
 * Parses a model text file into the feature order, the categorical feature positions and the text
 * used for comparison by the parity commands. Read cuts the text at the last pandas_categorical:
 * line. It then searches the remaining lines for feature_names= and the [categorical_feature: ...]
 * line.
 */
namespace JvMlKeiba.Training;

/// <summary>
/// 比べるモデル（Python で作ったモデルのファイル）から読み取る情報: 特徴量・カテゴリの特徴量の位置・比べる本文。
/// </summary>
internal sealed class ReferenceModel
{
    /// <summary>学習に使った特徴量の順（モデルファイルの feature_names= の行）</summary>
    public IReadOnlyList<string> FeatureNames { get; private init; }

    /// <summary>カテゴリの特徴量の位置</summary>
    public IReadOnlyList<int> CategoricalIndices { get; private init; }

    /// <summary>末尾の pandas_categorical: から後を除いたモデルのテキスト</summary>
    public string TextWithoutPandasTrailer { get; private init; }

    /// <summary>比べるモデルのテキスト（C#が出したモデルのファイルも同じ形をしている）を読む。</summary>
    public static ReferenceModel Read(string path)
    {
        var all = File.ReadAllText(path);
        // The leading \n limits the match to the start of a line, and the newline before the
        // trailer is dropped too. A file without a trailer is kept whole.
        var trailer = all.LastIndexOf("\npandas_categorical:", StringComparison.Ordinal);
        var text = trailer >= 0 ? all.Substring(0, trailer) : all;
        var lines = text.Split('\n');
        // First throws when there is no feature_names= line. Names are split on single spaces.
        var features = lines.First(l => l.StartsWith("feature_names=")).Substring("feature_names=".Length)
            .Split(' ');
        // "[categorical_feature: 3,7]" gives [3, 7]. A missing line, or one with nothing after the
        // colon, gives an empty list.
        var categorical = lines.FirstOrDefault(l => l.StartsWith("[categorical_feature: "))
            ?.Substring("[categorical_feature: ".Length).TrimEnd(']').Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(int.Parse).ToList() ?? new List<int>();
        return new ReferenceModel
        {
            FeatureNames = features,
            CategoricalIndices = categorical,
            TextWithoutPandasTrailer = text
        };
    }
}
