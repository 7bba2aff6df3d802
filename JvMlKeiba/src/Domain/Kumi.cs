using System.Text;

namespace JvMlKeiba.Domain;

/// <summary>
/// 馬券の組に記録された馬番の並びを持つ値オブジェクト。2 桁コードは 1 桁ずつ 2 頭、
/// 4 桁コードは 2 桁ずつ 2 頭、6 桁コードは 2 桁ずつ 3 頭として読む。
/// それ以外の桁数は <see cref="HasValue"/> が false になる。
/// </summary>
public readonly struct Kumi
{
    private readonly string _code;

    public Kumi(string code) => _code = code;

    /// <summary>生の JV-Data 値。null を "" に正規化する。</summary>
    public string Code => _code ?? "";

    /// <summary>
    /// The first horse must be non-zero, so "00" or "0012" report no value. Lengths other than 2, 4
    /// or 6 fail through Count.
    /// </summary>
    public bool HasValue => VoUtil.IsAllDigits(Code) && Count > 0 && Item(0) > 0;

    /// <summary>枠連・馬連・ワイド等 = 2 頭 / 三連複・三連単 = 3 頭。</summary>
    public int Count => Code.Length switch
    {
        2 or 4 => 2,
        6 => 3,
        _ => 0,
    };

    /// <summary>先頭から <paramref name="index"/> 番目 (0 始まり) の馬番。範囲外は 0。</summary>
    public int Item(int index)
    {
        if (index < 0 || index >= Count) return 0;
        // 2-digit codes are read one digit per horse ("25" gives 2 and 5). Longer codes are read
        // two digits per horse ("010210" gives 1, 2, 10).
        int width = Code.Length == 2 ? 1 : 2;
        return VoUtil.ToInt(VoUtil.Sub(Code, index * width, width));
    }

    /// <summary>"2-10" / "1-2-10" 形式 (区切りは半角ハイフン)。値が無い場合は空文字。</summary>
    public string ToS() => Join("-");

    /// <summary>"2→10" / "1→2→10" 形式 (区切りは矢印。買い目表示専用)。値が無い場合は空文字。</summary>
    public string ToArrowS() => Join("→");

    private string Join(string sep)
    {
        if (!HasValue) return "";
        var sb = new StringBuilder();
        for (int i = 0; i < Count; i++)
        {
            if (i > 0) sb.Append(sep);
            // Append(int) drops zero padding, so the pair "02" prints as 2.
            sb.Append(Item(i));
        }
        return sb.ToString();
    }

    /// <summary><paramref name="number"/> が組に含まれるかを返す (選んだ馬番が
    /// 買い目に入っているかの判定に使う)。</summary>
    public bool Contains(int number)
    {
        // Only Count bounds this loop, so it also runs when HasValue is false.
        for (int i = 0; i < Count; i++)
        {
            if (Item(i) == number) return true;
        }
        return false;
    }
}
