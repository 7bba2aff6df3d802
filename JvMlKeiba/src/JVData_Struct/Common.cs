#nullable disable
namespace JVData_Struct;

// JV-Data 仕様書 4.x の共通項目。コンストラクタの位置は項目の先頭を 1 とするバイト位置。

/// <summary>年月日（8バイト）</summary>
public struct YMD
{
    public string Year, Month, Day;
    internal YMD(JvBytes b) { Year = b.S(1, 4); Month = b.S(5, 2); Day = b.S(7, 2); }
}

/// <summary>月日時分（8バイト）</summary>
public struct MDHM
{
    public string Month, Day, Hour, Minute;
    internal MDHM(JvBytes b) { Month = b.S(1, 2); Day = b.S(3, 2); Hour = b.S(5, 2); Minute = b.S(7, 2); }
}

/// <summary>レコードヘッダ（11バイト）: レコード種別ID・データ区分・データ作成年月日</summary>
public struct RECORD_ID
{
    public string RecordSpec, DataKubun;
    public YMD MakeDate;
    internal RECORD_ID(JvBytes b) { RecordSpec = b.S(1, 2); DataKubun = b.S(3, 1); MakeDate = new YMD(b.At(4)); }
}

/// <summary>競走識別情報（16バイト。天候馬場状態はレース番号のない 14 バイト）</summary>
public struct RACE_ID
{
    public string Year, MonthDay, JoCD, Kaiji, Nichiji, RaceNum;
    internal RACE_ID(JvBytes b, bool withRaceNum = true)
    {
        Year = b.S(1, 4); MonthDay = b.S(5, 4); JoCD = b.S(9, 2); Kaiji = b.S(11, 2); Nichiji = b.S(13, 2);
        RaceNum = withRaceNum ? b.S(15, 2) : "";
    }
}

/// <summary>天候・馬場状態（3バイト）</summary>
public struct TENKO_BABA_INFO
{
    public string TenkoCD, ShibaBabaCD, DirtBabaCD;
    internal TENKO_BABA_INFO(JvBytes b) { TenkoCD = b.S(1, 1); ShibaBabaCD = b.S(2, 1); DirtBabaCD = b.S(3, 1); }
}

/// <summary>着回数 6 項目（1着〜5着・着外）、各 6 バイト</summary>
public struct CHAKUKAISU6_INFO
{
    public string[] ChakuKaisu;
    internal CHAKUKAISU6_INFO(JvBytes b) { ChakuKaisu = b.S(1, 6, 6); }
}

/// <summary>着回数 6 項目（1着〜5着・着外）、各 3 バイト（競走馬マスタ）</summary>
public struct CHAKUKAISU3_INFO
{
    public string[] ChakuKaisu;
    internal CHAKUKAISU3_INFO(JvBytes b) { ChakuKaisu = b.S(1, 3, 6); }
}

/// <summary>本年・累計成績情報（60バイト。馬主・生産者マスタ）</summary>
public struct SEI_RUIKEI_INFO
{
    public string SetYear, HonShokinTotal, FukaShokin;
    public string[] ChakuKaisu;
    internal SEI_RUIKEI_INFO(JvBytes b)
    {
        SetYear = b.S(1, 4); HonShokinTotal = b.S(5, 10); FukaShokin = b.S(15, 10); ChakuKaisu = b.S(25, 6, 6);
    }
}

/// <summary>本年・前年・累計成績情報（1052バイト。騎手・調教師マスタ）。
/// 競馬場別は 10 場 × 平地・障害の順、距離別は 芝1600以下・芝2200以下・芝2201以上・ダート同 の順。</summary>
public struct HON_ZEN_RUIKEISEI_INFO
{
    public string SetYear;
    public CHAKUKAISU6_INFO ChakuKaisuHeichi, ChakuKaisuShogai;
    public CHAKUKAISU6_INFO[] ChakuKaisuJo, ChakuKaisuKyori;
    internal HON_ZEN_RUIKEISEI_INFO(JvBytes b)
    {
        SetYear = b.S(1, 4);
        // 5〜44: 平地・障害の本賞金・付加賞金合計（各10バイト）
        ChakuKaisuHeichi = new(b.At(45)); ChakuKaisuShogai = new(b.At(81));
        ChakuKaisuJo = b.A(117, 36, 20, x => new CHAKUKAISU6_INFO(x));
        ChakuKaisuKyori = b.A(837, 36, 6, x => new CHAKUKAISU6_INFO(x));
    }
}

/// <summary>レース情報（587バイト）</summary>
public struct RACE_INFO
{
    public string Hondai, Fukudai, Ryakusho10, Ryakusho6, Nkai;
    internal RACE_INFO(JvBytes b)
    {
        // 1: 曜日コード, 2: 特別競走番号, 126〜545: カッコ内・欧字名
        Hondai = b.S(6, 60); Fukudai = b.S(66, 60); Ryakusho10 = b.S(546, 20); Ryakusho6 = b.S(566, 12); Nkai = b.S(585, 3);
    }
}

/// <summary>競走条件コード（21バイト）。JokenCD は 2歳・3歳・4歳・5歳以上・最若年 の順。</summary>
public struct RACE_JOKEN
{
    public string ShubetsuCD, KigoCD, JuryoCD;
    public string[] JokenCD;
    internal RACE_JOKEN(JvBytes b) { ShubetsuCD = b.S(1, 2); KigoCD = b.S(3, 3); JuryoCD = b.S(6, 1); JokenCD = b.S(7, 3, 5); }
}
