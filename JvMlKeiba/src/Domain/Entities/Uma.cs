/*
 * The horse master (UM) record, with pedigree, prize money and finish counts broken down by
 * surface, going and distance, plus the market sale record (HS). Uma gets its turf and dirt totals
 * by summing three-slot slices of ChakuBa. MasterDates turns yyyyMMdd text into display text:
 * Slash needs exactly eight digits and rejects "00000000". Year reads the first four characters as
 * plain digits and accepts only a value above 0. The master classes in the other entity file use
 * the same helpers.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Entities;

/// <summary>競走馬マスタ（UM）の 1 頭分。<see cref="Jv.UmaParser"/> が作る。</summary>
public sealed class Uma
{
    public string UmaCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameEng { get; set; } = "";
    public Sex Sex { get; set; }
    public UmaKigou UmaKigou { get; set; }
    public Keiro Keiro { get; set; }
    /// <summary>競走馬抹消区分（0:現役 1:抹消）</summary>
    public string DelKubun { get; set; } = "";
    /// <summary>抹消年月日（yyyyMMdd）</summary>
    public string DelDate { get; set; } = "";
    /// <summary>生年月日（yyyyMMdd）</summary>
    public string BirthDate { get; set; } = "";
    public Touzai Touzai { get; set; }
    public string ChokyoshiCode { get; set; } = "";
    public string ChokyoshiName { get; set; } = "";
    public string BreederCode { get; set; } = "";
    public string BreederName { get; set; } = "";
    public string SanchiName { get; set; } = "";
    public string BanushiCode { get; set; } = "";
    public string BanushiName { get; set; } = "";
    public int RaceCount { get; set; }

    /// <summary>3代血統の繁殖登録番号・馬名（父・母・父父・父母・母父・母母・父父父… の 14 頭）</summary>
    public string[] KettoCodes { get; set; } = [];
    public string[] KettoNames { get; set; } = [];
    public string FCode { get; set; } = ""; public string MCode { get; set; } = ""; public string FfCode { get; set; } = ""; public string FmCode { get; set; } = ""; public string MfCode { get; set; } = ""; public string MmCode { get; set; } = "";
    public string FName { get; set; } = ""; public string MName { get; set; } = ""; public string FfName { get; set; } = ""; public string FmName { get; set; } = ""; public string MfName { get; set; } = ""; public string MmName { get; set; } = "";
    public string FffName { get; set; } = ""; public string FfmName { get; set; } = ""; public string FmfName { get; set; } = ""; public string FmmName { get; set; } = "";
    public string MffName { get; set; } = ""; public string MfmName { get; set; } = ""; public string MmfName { get; set; } = ""; public string MmmName { get; set; } = "";

    /// <summary>本賞金累計（平地+障害）・収得賞金累計（平地+障害）・平地の本賞金・付加賞金累計</summary>
    public Shoukin Honshoukin { get; set; }
    public Shoukin Shutokushoukin { get; set; }
    public Shoukin HonshoukinHeichi { get; set; }
    public Shoukin FukashoukinHeichi { get; set; }

    /// <summary>総合・中央合計の着回数</summary>
    public Chakudosu ChakuSougou { get; set; }
    public Chakudosu ChakuJra { get; set; }
    /// <summary>馬場別（芝直・芝右・芝左・ダ直・ダ右・ダ左・障害）</summary>
    public Chakudosu[] ChakuBa { get; set; } = [];
    /// <summary>馬場状態別（芝 良・稍重・重・不良、ダート 同、障害 同）</summary>
    public Chakudosu[] ChakuJoutai { get; set; } = [];
    /// <summary>距離別（芝1600以下・芝2200以下・芝2201以上・ダート 同）</summary>
    public Chakudosu[] ChakuKyori { get; set; } = [];

    /// <summary>
    /// Trimmed, so a padded "1" still counts as deleted.
    /// </summary>
    public bool IsDeleted => DelKubun.Trim() == "1";

    /// <summary>芝（直・右・左）の着回数の合計</summary>
    public Chakudosu ChakuShibaTotal => Sum(0);

    /// <summary>ダート（直・右・左）の着回数の合計</summary>
    public Chakudosu ChakuDirtTotal => Sum(3);

    /// <summary>
    /// Adds the three slots starting at from: 0 to 2 for turf, 3 to 5 for dirt. Slot 6 (obstacle)
    /// is never included.
    /// </summary>
    private Chakudosu Sum(int from)
    {
        // Starts at zero. The length check means a short or empty ChakuBa gives partial or zero
        // totals instead of throwing.
        var total = Chakudosu.Of(0, 0, 0, 0);
        for (int i = from; i < from + 3 && i < ChakuBa.Length; i++) total += ChakuBa[i];
        return total;
    }

    /// <summary>
    /// Both are empty unless the stored date is eight non-zero digits.
    /// </summary>
    public string BirthDateS => MasterDates.Slash(BirthDate);
    public string DelDateS => MasterDates.Slash(DelDate);

    /// <summary>性別と今年の馬齢（"牡3" など）。生年が読めなければ性別だけ。</summary>
    public string SexAge
        => Sex.ToS() + (MasterDates.Year(BirthDate) is int y ? (DateTime.Today.Year - y).ToString(CultureInfo.InvariantCulture) : "");
}

/// <summary>競走馬市場取引価格（HS）の 1 件。<see cref="Jv.UmaSaleParser"/> が作る。</summary>
public sealed class UmaSale
{
    public string UmaCode { get; set; } = "";
    public string FCode { get; set; } = "";
    public string MCode { get; set; } = "";
    /// <summary>主催者・市場コード</summary>
    public string SaleCode { get; set; } = "";
    public string HostName { get; set; } = "";
    public string SaleName { get; set; } = "";
    /// <summary>市場の開催期間（yyyyMMdd）</summary>
    public string FromDate { get; set; } = "";
    public string ToDate { get; set; } = "";
    /// <summary>取引時の馬齢（読めなければ -1）</summary>
    public int Barei { get; set; } = -1;
    /// <summary>取引価格（円）</summary>
    public long Price { get; set; }

    /// <summary>取引価格（万円）</summary>
    public long PriceMan => Price / 10000;

    /// <summary>
    /// The default of -1 marks an unreadable age, which shows as nothing.
    /// </summary>
    public string BareiText => Barei >= 0 ? $"{Barei}歳" : "";
    /// <summary>
    /// A price of 0 or less shows as nothing. 12,345,678 yen becomes 1234 after integer division,
    /// shown as "1,234万円".
    /// </summary>
    public string PriceManText => Price > 0 ? PriceMan.ToString("#,0", CultureInfo.InvariantCulture) + "万円" : "";

    /// <summary>「市場名 年齢 価格」の 1 行表示。</summary>
    public string ToS() => string.Join(" ", new[] { SaleName, BareiText, PriceManText }.Where(s => s != ""));
}

/// <summary>マスタの年月日（yyyyMMdd）の表示。</summary>
internal static class MasterDates
{
    /// <summary>yyyy/MM/dd。8 桁でなければ空。</summary>
    public static string Slash(string? date8)
        => date8 is { Length: 8 } d && d.All(char.IsDigit) && d != "00000000" ? $"{d[..4]}/{d.Substring(4, 2)}/{d.Substring(6, 2)}" : "";

    /// <summary>年（4 桁が読めて 0 でなければ）。</summary>
    public static int? Year(string? date8)
        => date8 is { Length: >= 4 } && int.TryParse(date8[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var y) && y > 0 ? y : null;
}
