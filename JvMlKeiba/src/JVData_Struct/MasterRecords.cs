#nullable disable
namespace JVData_Struct;

// マスタ系（UM・KS・CH・BN・BR）。位置は JV-Data 仕様書 4.x（1 始まり）。

/// <summary>3代血統情報（46バイト: 繁殖登録番号10・馬名36）</summary>
public struct KETTO3_INFO
{
    public string HanshokuNum, Bamei;
    /// <summary>
    /// 10 + 36 = 46 bytes, which is the stride Ketto3Info is read with.
    /// </summary>
    internal KETTO3_INFO(JvBytes b) { HanshokuNum = b.S(1, 10); Bamei = b.S(11, 36); }
}

/// <summary>UM 競走馬マスタ（1609バイト）。3代血統は 父・母・父父・父母・母父・母母・父父父… の順。
/// 馬場別は 芝直・芝右・芝左・ダ直・ダ右・ダ左・障害、馬場状態別は 芝良〜不良・ダ良〜不良・障害良〜不良、
/// 距離別は 芝1600以下・芝2200以下・芝2201以上・ダート同 の順。</summary>
public struct JV_UM_UMA
{
    public RECORD_ID head;
    public string KettoNum, DelKubun;
    public YMD DelDate, BirthDate;
    public string Bamei, BameiEng, UmaKigoCD, SexCD, KeiroCD;
    public KETTO3_INFO[] Ketto3Info;
    public string TozaiCD, ChokyoshiCode, ChokyoshiRyakusho, BreederCode, BreederName, SanchiName, BanushiCode, BanushiName;
    public string RuikeiHonshoHeichi, RuikeiHonshoShogai, RuikeiFukaHeichi, RuikeiShutokuHeichi, RuikeiShutokuShogai;
    public CHAKUKAISU3_INFO ChakuSogo, ChakuChuo;
    public CHAKUKAISU3_INFO[] ChakuKaisuBa, ChakuKaisuJotai, ChakuKaisuKyori;
    public string RaceCount;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); KettoNum = b.S(12, 10); DelKubun = b.S(22, 1); // 23: 登録年月日
        DelDate = new(b.At(31)); BirthDate = new(b.At(39));
        Bamei = b.S(47, 36); BameiEng = b.S(119, 60); // 83: 馬名半角カナ, 179: 在きゅうフラグ・予備
        UmaKigoCD = b.S(199, 2); SexCD = b.S(201, 1); KeiroCD = b.S(203, 2); // 202: 品種
        // 14 ancestors × 46 bytes = 644, so the block ends at byte 848 and TozaiCD starts at 849.
        Ketto3Info = b.A(205, 46, 14, x => new KETTO3_INFO(x));
        TozaiCD = b.S(849, 1); ChokyoshiCode = b.S(850, 5); ChokyoshiRyakusho = b.S(855, 8); // 863: 招待地域名
        BreederCode = b.S(883, 8); BreederName = b.S(891, 72); SanchiName = b.S(963, 20);
        BanushiCode = b.S(983, 6); BanushiName = b.S(989, 64);
        RuikeiHonshoHeichi = b.S(1053, 9); RuikeiHonshoShogai = b.S(1062, 9); RuikeiFukaHeichi = b.S(1071, 9); // 1080: 障害付加
        RuikeiShutokuHeichi = b.S(1089, 9); RuikeiShutokuShogai = b.S(1098, 9);
        // Each CHAKUKAISU3_INFO is 18 bytes: 1107 + 18 = 1125, and 1125 + 18 = 1143.
        ChakuSogo = new(b.At(1107)); ChakuChuo = new(b.At(1125));
        // The three blocks run back to back: 1143 + 7×18 = 1269, 1269 + 12×18 = 1485, 1485 + 6×18
        // = 1593.
        ChakuKaisuBa = b.A(1143, 18, 7, x => new CHAKUKAISU3_INFO(x));
        ChakuKaisuJotai = b.A(1269, 18, 12, x => new CHAKUKAISU3_INFO(x));
        ChakuKaisuKyori = b.A(1485, 18, 6, x => new CHAKUKAISU3_INFO(x)); // 1593: 脚質傾向
        // This ends at byte 1607, so the last two bytes of the 1609 are not read.
        RaceCount = b.S(1605, 3);
    }
}

/// <summary>KS 騎手マスタ（4173バイト）。成績は 本年・前年・累計 の順。</summary>
public struct JV_KS_KISHU
{
    public RECORD_ID head;
    public string KishuCode, DelKubun;
    public YMD IssueDate, DelDate, BirthDate;
    public string KishuName, KishuNameKana, KishuRyakusho, SexCD, MinaraiCD, TozaiCD, ChokyoshiCode, ChokyoshiRyakusho;
    public HON_ZEN_RUIKEISEI_INFO[] HonZenRuikei;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); KishuCode = b.S(12, 5); DelKubun = b.S(17, 1);
        IssueDate = new(b.At(18)); DelDate = new(b.At(26)); BirthDate = new(b.At(34));
        KishuName = b.S(42, 34); KishuNameKana = b.S(110, 30); KishuRyakusho = b.S(140, 8); // 76: 予備, 148: 欧字
        SexCD = b.S(228, 1); MinaraiCD = b.S(230, 1); TozaiCD = b.S(231, 1); // 229: 騎乗資格, 232: 招待地域名
        ChokyoshiCode = b.S(252, 5); ChokyoshiRyakusho = b.S(257, 8);
        // 265: 初騎乗 67×2, 399: 初勝利 64×2, 527: 最近重賞勝利 163×3
        HonZenRuikei = b.A(1016, 1052, 3, x => new HON_ZEN_RUIKEISEI_INFO(x));
    }
}

/// <summary>CH 調教師マスタ（3862バイト）。成績は 本年・前年・累計 の順。</summary>
public struct JV_CH_CHOKYOSHI
{
    public RECORD_ID head;
    public string ChokyoshiCode, DelKubun;
    public YMD IssueDate, DelDate, BirthDate;
    public string ChokyoshiName, ChokyoshiNameKana, ChokyoshiRyakusho, SexCD, TozaiCD;
    public HON_ZEN_RUIKEISEI_INFO[] HonZenRuikei;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); ChokyoshiCode = b.S(12, 5); DelKubun = b.S(17, 1);
        IssueDate = new(b.At(18)); DelDate = new(b.At(26)); BirthDate = new(b.At(34));
        ChokyoshiName = b.S(42, 34); ChokyoshiNameKana = b.S(76, 30); ChokyoshiRyakusho = b.S(106, 8); // 114: 欧字
        SexCD = b.S(194, 1); TozaiCD = b.S(195, 1); // 196: 招待地域名, 216: 最近重賞勝利 163×3
        // The skipped blocks end at 216 + 163×3 = 705. Three 1052-byte entries then end at 3860 of
        // 3862.
        HonZenRuikei = b.A(705, 1052, 3, x => new HON_ZEN_RUIKEISEI_INFO(x));
    }
}

/// <summary>BN 馬主マスタ（477バイト）。成績は 本年・累計 の順。</summary>
public struct JV_BN_BANUSHI
{
    public RECORD_ID head;
    public string BanushiCode, BanushiName_Co, BanushiName, BanushiNameKana, Fukushoku;
    public SEI_RUIKEI_INFO[] HonRuikei;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); BanushiCode = b.S(12, 6);
        BanushiName_Co = b.S(18, 64); BanushiName = b.S(82, 64); BanushiNameKana = b.S(146, 50); // 196: 欧字
        Fukushoku = b.S(296, 60);
        // Two 60-byte entries cover bytes 356 to 475 of 477.
        HonRuikei = b.A(356, 60, 2, x => new SEI_RUIKEI_INFO(x));
    }
}

/// <summary>BR 生産者マスタ（545バイト）。成績は 本年・累計 の順。</summary>
public struct JV_BR_BREEDER
{
    public RECORD_ID head;
    public string BreederCode, BreederName_Co, BreederName, BreederNameKana, Address;
    public SEI_RUIKEI_INFO[] HonRuikei;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); BreederCode = b.S(12, 8);
        BreederName_Co = b.S(20, 72); BreederName = b.S(92, 72); BreederNameKana = b.S(164, 72); // 236: 欧字
        Address = b.S(404, 20);
        // Two 60-byte entries cover bytes 424 to 543 of 545.
        HonRuikei = b.A(424, 60, 2, x => new SEI_RUIKEI_INFO(x));
    }
}
