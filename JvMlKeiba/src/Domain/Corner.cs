using System.Globalization;
using System.Linq;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// レースの通過順位（4 コーナー）。1-4 コーナーの順位値を保持し、
/// 表示形式（① ② ... / 1-2-3 ...）へ変換する。99 や数字以外は 0 扱い。
/// </summary>
public readonly struct Corner
{
    /// <summary>
    /// Indexed by position - 1, so positions 1 to 28 map to a circled digit. Larger ones become a
    /// full-width space in ToS.
    /// </summary>
    private const string CircledDigits = "➀➁➂➃➄➅➆➇➈➉⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳㉑㉒㉓㉔㉕㉖㉗㉘";

    /// <summary>
    /// Both arrays hold four entries in corner order. Code(corner) expects 1..4.
    /// </summary>
    private readonly int[] _positions;
    private readonly string[] _codes;

    /// <param name="corner1">コーナー 1（生文字列）</param>
    /// <param name="corner2">コーナー 2（生文字列）</param>
    /// <param name="corner3">コーナー 3（生文字列）</param>
    /// <param name="corner4">コーナー 4（生文字列）</param>
    public Corner(string corner1, string corner2, string corner3, string corner4)
    {
        _codes = new[] { corner1, corner2, corner3, corner4 }.Select(s => (s ?? "").Trim()).ToArray();
        // "99" is a digit string, so it has to be excluded explicitly to end up as 0.
        _positions = _codes.Select(s => VoText.IsDigits(s) && s != "99" ? VoText.ToInt(s) : 0).ToArray();
    }

    /// <summary>コーナー（1..4）の trim 済み生文字列。</summary>
    public string Code(int corner) => _codes?[corner - 1] ?? "";

    /// <summary>コーナー 1..4 の通過順位。判定できないものは 0。</summary>
    public IReadOnlyList<int> Positions => _positions ?? new int[4];

    /// <summary>描画用（丸数字列。0 は除外、丸数字の範囲外は全角スペース）。</summary>
    public string ToS() => string.Concat(Positions.Where(p => p > 0).Select(
        p => p > CircledDigits.Length ? "\u3000" : CircledDigits[p - 1].ToString()));

    /// <summary>テキスト化用（ハイフン区切り、0 は除外）。</summary>
    public string ToHyphen() => string.Join("-", Positions.Where(p => p > 0)
        .Select(p => p.ToString(CultureInfo.InvariantCulture)));
}
