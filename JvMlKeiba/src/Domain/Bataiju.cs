/*
 * Holds one start's raw body weight, change sign and change amount, each trimmed, and turns them
 * into numbers for features or text for display. Weight "000" and "999" are special codes that are
 * never read as weights, and the change is only used once a real weight is present. ToS builds on
 * BataijuToS and ZougenToS, so 460 with "+" and 6 gives "460(+6)".
 */
using System.Globalization;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// 出走レースごとの馬体重（特殊値 000/999 あり）と増減（符号＋値）。
/// </summary>
public readonly struct Bataiju
{
    private readonly string _bataiju;
    private readonly string _zougenFugo;
    private readonly string _zougenSa;

    /// <param name="bataiju">この出走での馬体重の生文字列（trim 前）</param>
    /// <param name="zougenFugo">馬体重増減符号（[+-] または空白）</param>
    /// <param name="zougenSa">馬体重増減値（[999]あり）</param>
    public Bataiju(string bataiju, string zougenFugo, string zougenSa)
    {
        // Null inputs become "", so every later check can compare plain strings.
        _bataiju = (bataiju ?? "").Trim();
        _zougenFugo = (zougenFugo ?? "").Trim();
        _zougenSa = (zougenSa ?? "").Trim();
    }

    /// <summary>馬体重（未設定時は空文字）。</summary>
    private string Weight => _bataiju ?? "";

    /// <summary>増減符号（未設定時は空文字）。</summary>
    private string Fugo => _zougenFugo ?? "";

    /// <summary>増減値（未設定時は空文字）。</summary>
    private string Sa => _zougenSa ?? "";

    /// <summary>特徴量用の数値 2 つ（馬体重とその増減。特殊値・未確定なら両方 null）</summary>
    public (int? BataijuOrSpecial, int? ZougenOrSpecial) ToFeature()
    {
        // Special or non-numeric weights give no feature at all, so the model never sees 0 or 999
        // as a weight.
        if (!HasValue || Weight is "000" or "999")
            return (null, null);
        var bataiju = VoText.ToInt(Weight);
        var sa = VoText.ToInt(Sa);
        // An empty sign means no change (0) whatever Sa holds, so weight "460" with sign "" gives
        // (460, 0) and sign "-" with "8" gives (460, -8).
        var (b, z) = ((int, int))(Fugo switch
        {
            "" => (bataiju, 0),
            "-" => (bataiju, -sa),
            _ => (bataiju, sa),
        });
        return (b, z);
    }

    /// <summary>馬体重が数字で入っているか。</summary>
    public bool HasValue => VoText.IsDigits(Weight);

    /// <summary>馬体重（000,999 などの特殊値も null。[ ]なら null）。</summary>
    public int? ToI => HasValue && Weight is not "000" and not "999"
        ? VoText.ToInt(Weight) : null;

    /// <summary>馬体重の増減（計不能などの特殊値、[ ]などもnullにする）</summary>
    public int? ZougenToI
    {
        get
        {
            // Unlike ToFeature, a change is only returned when the weight is real and Sa is digits
            // other than "999"; any other sign than "-" counts as positive.
            if (ToI is not int || Sa == "" || Sa == "999" || !VoText.IsDigits(Sa)) return null;
            return Fugo == "-" ? -VoText.ToInt(Sa) : VoText.ToInt(Sa);
        }
    }

    /// <summary>馬体重テキスト化用（000 は取消、999 は計不に置き換える。HasValueがfalseなら""を返す）</summary>
    public string BataijuToS()
    {
        if (!HasValue) return "";
        return Weight switch
        {
            "000" => "取消",
            "999" => "計不",
            _ => VoText.ToInt(Weight).ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>馬体重の増減テキスト化用（馬体重が特殊値、増減が空・計不能なら空文字）</summary>
    public string ZougenToS()
    {
        if (ToI is null) return "";
        // These three checks are ordered: an empty or "999" amount with no sign gives "", but any
        // other amount with no sign is shown as "±0".
        if (Sa == "" && Fugo == "") return "";
        if (Sa == "999" && Fugo == "") return "";
        if (Fugo == "") return "±0";
        return Fugo + VoText.ToInt(Sa).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>テキスト化用（取得できない場合は空文字）。
    /// 増減があれば 460(+6) 等、無ければ馬体重のみ。</summary>
    public string ToS()
    {
        if (!HasValue) return "";
        var zougen = ZougenToS();
        if (zougen != "") return BataijuToS() + "(" + zougen + ")";
        return BataijuToS();
    }
}
