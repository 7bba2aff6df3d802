namespace JvMlKeiba.App;

/// <summary>Excel ブック（.xlsx）の保存ダイアログ。UI スレッド前提。</summary>
internal static class ExcelSave
{
    /// <summary>保存先を選び、書く。戻り値は保存したファイル（キャンセル時は null）。</summary>
    public static string? Run(Form owner, string title, string fileName, Action<string> write) =>
        OutputFileSave.Run(owner, title, "Excel ブック (*.xlsx)|*.xlsx", "Excel", fileName, write);
}
