namespace JvMlKeiba.App;

/// <summary>一覧が空のときに表に出す文。</summary>
public static class EmptyTexts
{
    /// <summary>その日のレースが無いとき。データを取得していなければ取得の案内にする。</summary>
    public static string NoRaces(FormMain main) => main.Services.DataVolume.IsEmpty()
        ? "データがありません。[データ] - [セットアップ] でJRA-VANデータを取得してください"
        : "この日のレースはありません";
}
