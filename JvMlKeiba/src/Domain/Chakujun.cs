using System.Drawing;

namespace JvMlKeiba.Domain;

/// <summary>
/// 着順 (入線順・確定着順・異常区分) を持つデータクラス。確定着順がヘッダセルの表示値・
/// 着度数の集計源・入賞判定の正本になり、異常区分はその上に別途重ねる情報になる。
/// 色は異常区分が無く確定順位に <see cref="Rank"/> の色がある場合のみ付き、
/// それ以外は通常の背景色・文字色になる。
/// </summary>
public readonly struct Chakujun
{
    /// <summary>
    /// Fields stay null for default(Chakujun) or null arguments. Every accessor goes through the
    /// Code properties, which turn null into "".
    /// </summary>
    private readonly string _nyusen;
    private readonly string _kakutei;
    private readonly string _ijo;

    public Chakujun(string nyusen, string kakutei, string ijo)
    {
        _nyusen = nyusen;
        _kakutei = kakutei;
        _ijo = ijo;
    }

    /// <summary>生の入線順。null を "" に正規化する。</summary>
    public string NyusenCode => _nyusen ?? "";

    /// <summary>生の確定着順。null を "" に正規化する。</summary>
    public string KakuteiCode => _kakutei ?? "";

    /// <summary>生の異常区分。null を "" に正規化する。</summary>
    public string IjoCode => _ijo ?? "";

    /// <summary>
    /// <see cref="IjoCode"/> から日本語名に変換する (1〜7 以外は無し扱い)。
    /// </summary>
    private string IjoName(bool shortForm) => IjoCode switch
    {
        "1" => shortForm ? "消" : "取消",
        "2" => shortForm ? "除" : "発除",
        "3" => shortForm ? "除" : "競除",
        "4" => shortForm ? "止" : "中止",
        "5" => shortForm ? "失" : "失格",
        "6" => shortForm ? "再" : "再騎",
        "7" => shortForm ? "降" : "降着",
        _ => "",
    };

    /// <summary>
    /// Only codes 1 to 7 count as an anomaly. Any other code yields "", so the confirmed order is
    /// shown and counted as if no anomaly were set.
    /// </summary>
    public bool HasIjo => IjoName(shortForm: false) != "";
    public string IjoLong => IjoName(shortForm: false);
    public string IjoShort => IjoName(shortForm: true);

    /// <summary>
    /// 入線順・確定着順の文字列から数値の順位に変換する。空・"00"・"99"・非数値は 0。
    /// <see cref="ToI"/> と <see cref="NyusenToI"/> に共通で使う。
    /// </summary>
    private static int Order(string code) =>
        !(code == "" || code == "00" || code == "99") && VoUtil.IsAllDigits(code) ? VoUtil.ToInt(code) : 0;

    /// <summary>確定着順の数値表現。未確定・未入線 (00, 99)・空は 0。</summary>
    public int ToI => Order(KakuteiCode);

    /// <summary>入線順の数値表現。</summary>
    public int NyusenToI => Order(NyusenCode);

    /// <summary>
    /// ヘッダセルの表示値。異常値があればその名前、なければ確定着順の数値を返す。
    /// </summary>
    public string ToS()
    {
        // The anomaly is checked before the order, so a horse with code 7 (降着) and a confirmed
        // order shows the anomaly name, not the number.
        if (HasIjo) return IjoLong;
        // ToI is 0 for empty, "00", "99" and non-digit codes, so these show as blank rather than
        // "0".
        if (ToI <= 0) return "";
        return ToI.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 短い表示値。異常値があればその 1 文字略称 (「消」「除」「止」「失」「再」「降」)
    /// を、なければ確定着順の数値を返す。
    /// </summary>
    public string ToShort()
    {
        // Same order as ToS. Codes 2 and 3 both shorten to 「除」, so the short form cannot tell them
        // apart.
        if (HasIjo) return IjoShort;
        if (ToI <= 0) return "";
        return ToI.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 着度数に計上するか。出走取消・除外 (<see cref="IsScratchedIjo"/>) は除外し、
    /// それ以外は確定着順があるか、競走中止・失格 (<c>IjoCode</c> 4/5) の場合に計上する。
    /// </summary>
    public bool CountsInChakudosu => !IsScratchedIjo && (ToI >= 1 || IjoCode is "4" or "5");

    /// <summary>
    /// 出走取消・発走除外・競走除外 (<c>IjoCode</c> 1/2/3)。
    /// </summary>
    public bool IsScratchedIjo => IjoCode is "1" or "2" or "3";

    /// <summary>確定着順が 1 以上の場合はその値、それ以外は null。</summary>
    public int? OrderOrNull => ToI < 1 ? null : ToI;

    /// <summary>
    /// 着度数の計上に使う値。計上対象なら 1 ～ 3 着はその着順、それ以外は 0。
    /// 計上対象外 (<see cref="CountsInChakudosu"/> が false) の場合は null。
    /// </summary>
    public int? ChakudosuOrder =>
        CountsInChakudosu ? (ToI is >= 1 and <= 3 ? ToI : 0) : null;

    /// <summary>
    /// 1 着かどうか。
    /// </summary>
    public bool IsWin => ToI == 1;

    /// <summary>連対 (1 ～ 2 着) かどうか。</summary>
    public bool IsRentai => ToI is >= 1 and <= 2;

    /// <summary>
    /// 複勝圏 (1 ～ 3 着) かどうか。
    /// </summary>
    public bool IsFukusho => ToI is >= 1 and <= 3;

    /// <summary>
    /// 色を付けるか。異常値が無く、確定順位に <see cref="Rank"/> の色がある場合のみ true。
    /// </summary>
    public bool HasRankColor => !HasIjo && Rank.HasColor(ToI);

    /// <summary>
    /// 着順の背景色。<see cref="HasRankColor"/> が false の場合は <c>SystemColors.Window</c>。
    /// </summary>
    public Color BackColor => HasRankColor ? Rank.BackColor(ToI) : SystemColors.Window;

    /// <summary>
    /// 着順の前景色。<see cref="HasRankColor"/> が false の場合は <c>SystemColors.WindowText</c>。
    /// </summary>
    public Color TextColor => HasRankColor ? Rank.TextColor(ToI) : SystemColors.WindowText;
}
