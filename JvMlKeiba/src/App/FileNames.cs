/*
 * Removes every character that Path.GetInvalidFileNameChars reports by splitting on them and
 * joining the pieces.
 */
namespace JvMlKeiba.App;

/// <summary>ファイル名に使えない文字を除く（保存ダイアログの既定名・書き出し先の組み立てで共通）。</summary>
internal static class FileNames
{
    public static string Safe(string name)
    {
        return string.Concat(name.Split(Path.GetInvalidFileNameChars()));
    }
}
