namespace JvMlKeiba.Services;

/// <summary>
/// データ補正の1件分。
/// HasTarget は対象データの有無を返す。
/// Apply は進捗文字列を流しながら、完了時に結果の一文を返す。
/// </summary>
public sealed record DataFix(
    string Id,
    string Title,
    Func<bool> HasTarget,
    Func<Action<string>, string> Apply,
    bool Silent = false);
