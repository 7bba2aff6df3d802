namespace JvMlKeiba.Domain;

/// <summary>オッズ発表レコードの発表 Kubun (1=中間/2=前日売最終/3=最終/4=確定/5=確定(月曜)/9=中止/0=削除)。</summary>
public readonly struct OddsDataKubun
{
    private readonly string _code;

    public const int ConfirmedAfterMin = 5;

    public OddsDataKubun(string code) => _code = code;

    public string Code => _code ?? "";

    /// <summary>発表 Kubun の日本語表示 (例: 中間 / 前日売最終 / 最終 / 確定 / 中止 / 削除)。</summary>
    public string ToS()
    {
        switch (Code)
        {
            case "1": return "中間";
            case "2": return "前日売最終";
            case "3": return "最終";
            case "4": return "確定";
            case "5": return "確定(月曜)";
            case "9": return "レース中止";
            case "0": return "削除";
        }
        // Unknown codes are returned as-is. ShortLabel instead returns "" for them and for 削除.
        return Code;
    }

    /// <summary>確定 (Code "4" または "5") なら true。</summary>
    public bool IsConfirmed => Code == "4" || Code == "5";

    /// <summary>
    /// 短い日本語ラベル (中間/前日/最終/確定/中止)。削除や不明な Code は空文字。
    /// </summary>
    public string ShortLabel
    {
        get
        {
            switch (Code)
            {
                case "1": return "中間";
                case "2": return "前日";
                case "3": return "最終";
                // 4 and 5 share one label, so the short form cannot tell Sunday from Monday
                // confirmation. Use IsSundayFinal or IsMondayFinal for that.
                case "4":
                case "5": return "確定";
                case "9": return "中止";
            }
            return "";
        }
    }

    /// <summary>最終発表 (Code "3") または確定 (4/5) なら true。</summary>
    public bool IsFinal => Code == "3" || IsConfirmed;

    /// <summary>日曜確定 (Code "4") か。</summary>
    public bool IsSundayFinal => Code == "4";
    /// <summary>月曜確定 (Code "5") か。</summary>
    public bool IsMondayFinal => Code == "5";

    /// <summary>発表時刻があればその表示を、なければ発表 Kubun の日本語表示を返す。</summary>
    public string TimeLabel(Mdhm happyo) => happyo.HasValue ? happyo.ToS() : ToS();

    /// <summary>削除 (Code "0") なら true。</summary>
    public bool IsDeleted => Code == "0";
}
