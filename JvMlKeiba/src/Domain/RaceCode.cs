namespace JvMlKeiba.Domain;

/// <summary>
/// 競走コード (16 桁) から読み取る月日・開催場・回次・日次・競走番号の値オブジェクト。
/// </summary>
public readonly struct RaceCode
{
    /// <summary>
    /// HasValue needs exactly this length but only checks the first 8 characters as digits. The
    /// place, round, day and race slices are read without a digit check.
    /// </summary>
    public const int Length = 16;

    /// <summary>生の JV-Data 値。null を "" に正規化するのは既存 VoUtil 系と同じ作法。</summary>
    private readonly string _value;

    /// <summary>
    /// Not validated here. The properties slice Value on demand, and HasValue gates the display
    /// methods.
    /// </summary>
    public RaceCode(string value) => _value = value;

    /// <summary>生の 16 桁 JV-Data コード。null を "" に正規化する。</summary>
    public string Value => _value ?? "";

    /// <summary>16 桁かつ先頭 8 桁が数字の場合のみ true。空値 (<c>""</c>) は false。</summary>
    public bool HasValue => Value.Length == Length && VoUtil.IsAllDigits(VoUtil.Sub(Value, 0, 8));

    /// <summary>生のコード文字列をそのまま返す (デバッグ表示・ログ用)。</summary>
    public string ToS() => Value;

    /// <summary>先頭 8 桁 (レース年月日)。</summary>
    public string RaceDate => VoUtil.Sub(Value, 0, 8);

    /// <summary>先頭 4 桁 (年)。</summary>
    public int Year => VoUtil.ToInt(VoUtil.Sub(Value, 0, 4));

    /// <summary>9〜10 桁目の開催場コード (2 桁)。</summary>
    public Place Place => new(VoUtil.Sub(Value, 8, 2));

    /// <summary>11〜12 桁目の開催回。</summary>
    public int Kaiji => VoUtil.ToInt(VoUtil.Sub(Value, 10, 2));

    /// <summary>13〜14 桁目の開催日次。</summary>
    public int Nichiji => VoUtil.ToInt(VoUtil.Sub(Value, 12, 2));

    /// <summary>15〜16 桁目の競走番号。</summary>
    public int RaceNumber => VoUtil.ToInt(VoUtil.Sub(Value, 14, 2));

    /// <summary>"3回京都2日目" 形式の開催情報。コードが不正な場合は空文字。</summary>
    public string ToKaisai() => HasValue ? $"{Kaiji}回{Place.ToS()}{Nichiji}日目" : "";

    /// <summary>
    /// レース一覧・ヘッダ行向けの短縮文字列 ("京都11R")。コードが不正な場合は <see cref="Value"/>。
    /// 年月日が付与された詳細表示は <see cref="ToDisplayWithDate"/> を使う。
    /// </summary>
    public string ToDisplay() => HasValue ? $"{Place.ToS()}{RaceNumber}R" : Value;

    /// <summary>
    /// keibabook 参照用の競走コード文字列。
    /// 場コードは JV-Data の値と keibabook 独自の並びの変換表でマッピングする。
    /// 対応しない場コードの場合は null。
    /// </summary>
    public string ToKeibabook()
    {
        // Only place codes 01 to 10 have a counterpart. Any other code gives null.
        string? place = Place.Code switch
        {
            "01" => "08",// 1札幌
            "02" => "09",// 2函館
            "03" => "06",// 3福島
            "04" => "07",// 4新潟
            "05" => "04",// 5東京
            "06" => "05",// 6中山
            "07" => "02",// 7中京
            "08" => "00",// 8京都
            "09" => "01",// 9阪神
            "10" => "03",// 10小倉
            _ => null,
        };
        // Callers must handle null for places that are not mapped.
        if (place == null) return null;
        // Layout: year, round, mapped place, day, race, each zero-padded. For place 08, round 3,
        // day 2, race 11 the tail is "03000211". Month and day are not part of the result.
        return $"{Year:D4}{Kaiji:D2}{place}{Nichiji:D2}{RaceNumber:D2}";
    }

    /// <summary>年月日付きの詳細表示。コードが不正な場合は <see cref="Value"/> をそのまま返す。</summary>
    public string ToDisplayWithDate()
    {
        // The guard ensures all 16 characters exist before the date slices are taken.
        if (!HasValue) return Value;
        string year = VoUtil.Sub(Value, 0, 4);
        string month = VoUtil.Sub(Value, 4, 2);
        string day = VoUtil.Sub(Value, 6, 2);
        // String slices keep the zero padding, so the month shows as "03月", not "3月".
        return $"{year}年{month}月{day}日 {ToDisplay()}";
    }
}
