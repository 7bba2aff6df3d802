#nullable disable
namespace JVData_Struct;

// レース系（RA・SE・HR・TK）。SetDataB は JV-Link から読んだ 1 レコード（cp932 の固定長文字列）を
// バイト位置で項目に分ける。位置は JV-Data 仕様書 4.x（1 始まり）。

/// <summary>コーナー通過順位（72バイト）</summary>
public struct CORNER_INFO
{
    public string Corner, Shukaisu, Juni;
    /// <summary>
    /// 1 + 1 + 70 = 72 bytes, which matches the CornerInfo stride.
    /// </summary>
    internal CORNER_INFO(JvBytes b) { Corner = b.S(1, 1); Shukaisu = b.S(2, 1); Juni = b.S(3, 70); }
}

/// <summary>RA レース詳細（1272バイト）</summary>
public struct JV_RA_RACE
{
    public RECORD_ID head;
    public RACE_ID id;
    public RACE_INFO RaceInfo;
    public string GradeCD;
    public RACE_JOKEN JokenInfo;
    public string Kyori, TrackCD, CourseKubunCD;
    public string[] Honshokin;
    public string HassoTime, HassoTimeBefore, TorokuTosu, ShussoTosu, NyusenTosu;
    public TENKO_BABA_INFO TenkoBaba;
    public string[] LapTime;
    public string HaronTimeS3, HaronTimeS4, HaronTimeL3, HaronTimeL4;
    public CORNER_INFO[] CornerInfo;
    public string RecordUpKubun;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); RaceInfo = new(b.At(28));
        GradeCD = b.S(615, 1); JokenInfo = new(b.At(617));
        Kyori = b.S(698, 4); TrackCD = b.S(706, 2); CourseKubunCD = b.S(710, 2);
        // 7 prizes × 8 bytes = 56, ending at byte 769.
        Honshokin = b.S(714, 8, 7); // 770〜873: 変更前本賞金・付加賞金
        HassoTime = b.S(874, 4); HassoTimeBefore = b.S(878, 4);
        TorokuTosu = b.S(882, 2); ShussoTosu = b.S(884, 2); NyusenTosu = b.S(886, 2);
        TenkoBaba = new(b.At(888));
        // 25 laps × 3 bytes end at byte 965.
        LapTime = b.S(891, 3, 25); // 966: 障害マイルタイム
        HaronTimeS3 = b.S(970, 3); HaronTimeS4 = b.S(973, 3); HaronTimeL3 = b.S(976, 3); HaronTimeL4 = b.S(979, 3);
        // 982 + 4×72 = 1270, so RecordUpKubun follows the last corner directly.
        CornerInfo = b.A(982, 72, 4, x => new CORNER_INFO(x));
        RecordUpKubun = b.S(1270, 1);
    }
}

/// <summary>1着馬（相手馬）情報（46バイト）</summary>
public struct CHAKUUMA_INFO
{
    public string KettoNum, Bamei;
    internal CHAKUUMA_INFO(JvBytes b) { KettoNum = b.S(1, 10); Bamei = b.S(11, 36); }
}

/// <summary>SE 馬毎レース情報（555バイト）</summary>
public struct JV_SE_RACE_UMA
{
    public RECORD_ID head;
    public RACE_ID id;
    public string Wakuban, Umaban, KettoNum, Bamei, UmaKigoCD, SexCD, KeiroCD, Barei, TozaiCD;
    public string ChokyoshiCode, ChokyoshiRyakusho, BanushiCode, BanushiName, Fukushoku, Futan, Blinker;
    public string KishuCode, KishuCodeBefore, KishuRyakusho, KishuRyakushoBefore, MinaraiCD;
    public string BaTaiju, ZogenFugo, ZogenSa, IjoCD, NyusenJuni, KakuteiJuni, Time, ChakusaCD;
    public string Juni1c, Juni2c, Juni3c, Juni4c, Odds, Ninki, Honshokin, HaronTimeL3, TimeDiff;
    public CHAKUUMA_INFO[] ChakuUmaInfo;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12));
        Wakuban = b.S(28, 1); Umaban = b.S(29, 2); KettoNum = b.S(31, 10); Bamei = b.S(41, 36);
        UmaKigoCD = b.S(77, 2); SexCD = b.S(79, 1); KeiroCD = b.S(81, 2); Barei = b.S(83, 2); TozaiCD = b.S(85, 1);
        ChokyoshiCode = b.S(86, 5); ChokyoshiRyakusho = b.S(91, 8); BanushiCode = b.S(99, 6); BanushiName = b.S(105, 64);
        Fukushoku = b.S(169, 60); Futan = b.S(289, 3); Blinker = b.S(295, 1);
        KishuCode = b.S(297, 5); KishuCodeBefore = b.S(302, 5); KishuRyakusho = b.S(307, 8); KishuRyakushoBefore = b.S(315, 8);
        MinaraiCD = b.S(323, 1);
        BaTaiju = b.S(325, 3); ZogenFugo = b.S(328, 1); ZogenSa = b.S(329, 3); IjoCD = b.S(332, 1);
        NyusenJuni = b.S(333, 2); KakuteiJuni = b.S(335, 2); Time = b.S(339, 4); ChakusaCD = b.S(343, 3);
        Juni1c = b.S(352, 2); Juni2c = b.S(354, 2); Juni3c = b.S(356, 2); Juni4c = b.S(358, 2);
        Odds = b.S(360, 4); Ninki = b.S(364, 2); Honshokin = b.S(366, 8); HaronTimeL3 = b.S(391, 3);
        // 394 + 3×46 = 532, which is where TimeDiff begins.
        ChakuUmaInfo = b.A(394, 46, 3, x => new CHAKUUMA_INFO(x));
        TimeDiff = b.S(532, 4);
    }
}

/// <summary>払戻 単勝・複勝・枠連（13バイト）。枠連の組番も Umaban に入る。</summary>
public struct PAY_INFO1
{
    public string Umaban, Pay, Ninki;
    /// <summary>
    /// 2 + 9 + 2 = 13, the stride for 単勝, 複勝 and 枠連.
    /// </summary>
    internal PAY_INFO1(JvBytes b) { Umaban = b.S(1, 2); Pay = b.S(3, 9); Ninki = b.S(12, 2); }
}

/// <summary>払戻 組番（馬連・ワイド・馬単 4桁、3連複・3連単 6桁）・払戻金 9桁・人気</summary>
public struct PAY_KUMI_INFO
{
    public string Kumi, Pay, Ninki;
    /// <summary>
    /// Pay is always 9 bytes, so the stride is kumiLen + 9 + ninkiLen. That gives 16 for 4-digit
    /// combinations, and 18 or 19 for the 6-digit ones.
    /// </summary>
    internal PAY_KUMI_INFO(JvBytes b, int kumiLen, int ninkiLen) { Kumi = b.S(1, kumiLen); Pay = b.S(kumiLen + 1, 9); Ninki = b.S(kumiLen + 10, ninkiLen); }
}

/// <summary>HR 払戻（719バイト）。フラグは 単勝・複勝・枠連・馬連・ワイド・予備・馬単・3連複・3連単 の順。</summary>
public struct JV_HR_PAY
{
    public RECORD_ID head;
    public RACE_ID id;
    public string[] FuseiritsuFlag, TokubaraiFlag, HenkanUma, HenkanWaku, HenkanDoWaku;
    public PAY_INFO1[] PayTansho, PayFukusho, PayWakuren;
    public PAY_KUMI_INFO[] PayUmaren, PayWide, PayUmatan, PaySanrenpuku, PaySanrentan;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); // 28: 登録頭数, 30: 出走頭数
        // Each block holds one 1-byte flag per pool across nine pools: 32 + 9 = 41, and 41 + 9 =
        // 50.
        FuseiritsuFlag = b.S(32, 1, 9); TokubaraiFlag = b.S(41, 1, 9); // 50: 返還フラグ
        // 28 horse flags come first, then two sets of 8 bracket flags: 59 + 28 = 87, 87 + 8 = 95,
        // 95 + 8 = 103.
        HenkanUma = b.S(59, 1, 28); HenkanWaku = b.S(87, 1, 8); HenkanDoWaku = b.S(95, 1, 8);
        // The offsets chain: 103 + 3×13 = 142, 142 + 5×13 = 207, 207 + 3×13 = 246, 246 + 3×16 =
        // 294.
        PayTansho = b.A(103, 13, 3, x => new PAY_INFO1(x));
        PayFukusho = b.A(142, 13, 5, x => new PAY_INFO1(x));
        PayWakuren = b.A(207, 13, 3, x => new PAY_INFO1(x));
        PayUmaren = b.A(246, 16, 3, x => new PAY_KUMI_INFO(x, 4, 3));
        // 294 + 7×16 = 406. After the 48-byte reserve the next block starts at 454.
        PayWide = b.A(294, 16, 7, x => new PAY_KUMI_INFO(x, 4, 3)); // 406: 予備 16×3
        PayUmatan = b.A(454, 16, 6, x => new PAY_KUMI_INFO(x, 4, 3));
        // 454 + 6×16 = 550, and 550 + 3×18 = 604. The 3連単 block ends at 603 + 6×19 = 717.
        PaySanrenpuku = b.A(550, 18, 3, x => new PAY_KUMI_INFO(x, 6, 3));
        PaySanrentan = b.A(604, 19, 6, x => new PAY_KUMI_INFO(x, 6, 4));
    }
}

/// <summary>特別登録馬の登録馬毎情報（70バイト）</summary>
public struct TOKUUMA_INFO
{
    public string Num, KettoNum, Bamei, UmaKigoCD, SexCD, TozaiCD, ChokyoshiCode, ChokyoshiRyakusho, Futan, Koryu;
    internal TOKUUMA_INFO(JvBytes b)
    {
        Num = b.S(1, 3); KettoNum = b.S(4, 10); Bamei = b.S(14, 36); UmaKigoCD = b.S(50, 2); SexCD = b.S(52, 1);
        // The fields total 70 bytes, which is the stride TK reads with.
        TozaiCD = b.S(53, 1); ChokyoshiCode = b.S(54, 5); ChokyoshiRyakusho = b.S(59, 8); Futan = b.S(67, 3); Koryu = b.S(70, 1);
    }
}

/// <summary>TK 特別登録馬（21657バイト、登録馬 300 頭分）</summary>
public struct JV_TK_TOKUUMA
{
    public RECORD_ID head;
    public RACE_ID id;
    public RACE_INFO RaceInfo;
    public string GradeCD;
    public RACE_JOKEN JokenInfo;
    public string Kyori, TrackCD, CourseKubunCD, TorokuTosu;
    public TOKUUMA_INFO[] TokuUmaInfo;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); RaceInfo = new(b.At(28));
        // Unlike RA, JokenInfo here starts immediately after GradeCD.
        GradeCD = b.S(615, 1); JokenInfo = new(b.At(616));
        Kyori = b.S(637, 4); TrackCD = b.S(641, 2); CourseKubunCD = b.S(643, 2); // 645: ハンデ発表日
        TorokuTosu = b.S(653, 3);
        // 656 + 70×300 = 21656, the last byte read of the 21657. All 300 slots are parsed whatever
        // TorokuTosu says.
        TokuUmaInfo = b.A(656, 70, 300, x => new TOKUUMA_INFO(x));
    }
}
