/*
 * Holds one special registration (TK) race and its registered horses. IsHandicapUnannounced
 * combines the race's weight rule with the data division to flag handicap races whose weights are
 * not yet out.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>特別登録（TK）の 1 レース。<see cref="Jv.TokubetsuParser"/> が作る。</summary>
public sealed class TokubetsuRace
{
    /// <summary>データ区分（1:ハンデ発表前 2:ハンデ発表後 0:削除）</summary>
    public string DataKubun { get; set; } = "";
    /// <summary>データ作成年月日（yyyyMMdd）</summary>
    public string MakeDate { get; set; } = "";
    /// <summary>
    /// Kept as its own value read from the record; it is not derived from the number of entries in
    /// Umas.
    /// </summary>
    public int TorokuTosu { get; set; }
    public Race Race { get; set; } = new();
    public List<TokubetsuUma> Umas { get; } = [];

    /// <summary>ハンデ戦で、負担重量がまだ発表されていない（データ区分 1）。</summary>
    public bool IsHandicapUnannounced => Race.Juryo.IsHandicap && DataKubun == "1";
}

/// <summary>特別登録の登録馬 1 頭。</summary>
public sealed class TokubetsuUma
{
    /// <summary>連番</summary>
    public int Number { get; set; }
    public string UmaCode { get; set; } = "";
    public string UmaName { get; set; } = "";
    public UmaKigou UmaKigou { get; set; }
    public Sex Sex { get; set; }
    public Touzai Touzai { get; set; }
    public string ChokyoshiCode { get; set; } = "";
    /// <summary>調教師名略称</summary>
    public string Chokyoshi { get; set; } = "";
    public Kinryo Kinryo { get; set; }
    /// <summary>交流区分（地方・外国、中央は空）</summary>
    public string Koryu { get; set; } = "";
}
