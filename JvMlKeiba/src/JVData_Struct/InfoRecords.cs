#nullable disable
namespace JVData_Struct;

// 調教（HC・WC）と速報系（WH・WE・AV・JC・TC・CC）。位置は JV-Data 仕様書 4.x（1 始まり）。

/// <summary>HC 坂路調教（60バイト）</summary>
public struct JV_HC_HANRO
{
    public RECORD_ID head;
    public string TresenKubun;
    public YMD ChokyoDate;
    public string ChokyoTime, KettoNum, HaronTime4, LapTime4, HaronTime3, LapTime3, HaronTime2, LapTime2, LapTime1;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); TresenKubun = b.S(12, 1); ChokyoDate = new(b.At(13)); ChokyoTime = b.S(21, 4); KettoNum = b.S(25, 10);
        HaronTime4 = b.S(35, 4); LapTime4 = b.S(39, 3); HaronTime3 = b.S(42, 4); LapTime3 = b.S(46, 3);
        HaronTime2 = b.S(49, 4); LapTime2 = b.S(53, 3); LapTime1 = b.S(56, 3);
    }
}

/// <summary>WC ウッドチップ調教（105バイト）。38 バイト目から 10F〜2F の (ハロンタイム合計4・ラップ3) が並び、最後に 1F のラップ。</summary>
public struct JV_WC_WOOD
{
    public RECORD_ID head;
    public string TresenKubun;
    public YMD ChokyoDate;
    public string ChokyoTime, KettoNum, Course, BabaAround;
    public string HaronTime10, HaronTime9, HaronTime8, HaronTime7, HaronTime6, HaronTime5, HaronTime4, HaronTime3, HaronTime2;
    public string LapTime10, LapTime9, LapTime8, LapTime7, LapTime6, LapTime5, LapTime4, LapTime3, LapTime2, LapTime1;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); TresenKubun = b.S(12, 1); ChokyoDate = new(b.At(13)); ChokyoTime = b.S(21, 4); KettoNum = b.S(25, 10);
        Course = b.S(35, 1); BabaAround = b.S(36, 1); // 37: 予備
        string H(int f) => b.S(38 + (10 - f) * 7, 4);
        string L(int f) => b.S(42 + (10 - f) * 7, 3);
        HaronTime10 = H(10); HaronTime9 = H(9); HaronTime8 = H(8); HaronTime7 = H(7); HaronTime6 = H(6);
        HaronTime5 = H(5); HaronTime4 = H(4); HaronTime3 = H(3); HaronTime2 = H(2);
        LapTime10 = L(10); LapTime9 = L(9); LapTime8 = L(8); LapTime7 = L(7); LapTime6 = L(6);
        LapTime5 = L(5); LapTime4 = L(4); LapTime3 = L(3); LapTime2 = L(2);
        LapTime1 = b.S(101, 3);
    }
}

/// <summary>馬体重情報（45バイト）</summary>
public struct BATAIJU_INFO
{
    public string Umaban, Bamei, BaTaiju, ZogenFugo, ZogenSa;
    internal BATAIJU_INFO(JvBytes b) { Umaban = b.S(1, 2); Bamei = b.S(3, 36); BaTaiju = b.S(39, 3); ZogenFugo = b.S(42, 1); ZogenSa = b.S(43, 3); }
}

/// <summary>WH 馬体重（847バイト、18頭分）</summary>
public struct JV_WH_BATAIJU
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public BATAIJU_INFO[] BataijuInfo;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        BataijuInfo = b.A(36, 45, 18, x => new BATAIJU_INFO(x));
    }
}

/// <summary>WE 天候・馬場状態（42バイト）。競走識別はレース番号のない 14 バイト。</summary>
public struct JV_WE_WEATHER
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public string HenkoID;
    public TENKO_BABA_INFO TenkoBaba, TenkoBabaBefore;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12), withRaceNum: false); HappyoTime = new(b.At(26));
        HenkoID = b.S(34, 1); TenkoBaba = new(b.At(35)); TenkoBabaBefore = new(b.At(38));
    }
}

/// <summary>AV 出走取消・競走除外（78バイト）</summary>
public struct JV_AV_INFO
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public string Umaban, Bamei, JiyuKubun;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        Umaban = b.S(36, 2); Bamei = b.S(38, 36); JiyuKubun = b.S(74, 3);
    }
}

/// <summary>騎手変更の変更後・変更前情報（43バイト）</summary>
public struct JC_CHANGE
{
    public string Futan, KishuCode, KishuName, MinaraiCD;
    internal JC_CHANGE(JvBytes b) { Futan = b.S(1, 3); KishuCode = b.S(4, 5); KishuName = b.S(9, 34); MinaraiCD = b.S(43, 1); }
}

/// <summary>JC 騎手変更（161バイト）</summary>
public struct JV_JC_INFO
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public string Umaban, Bamei;
    public JC_CHANGE JCInfoAfter, JCInfoBefore;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        Umaban = b.S(36, 2); Bamei = b.S(38, 36); JCInfoAfter = new(b.At(74)); JCInfoBefore = new(b.At(117));
    }
}

/// <summary>発走時刻（時・分）</summary>
public struct TC_CHANGE
{
    public string Ji, Fun;
    internal TC_CHANGE(JvBytes b) { Ji = b.S(1, 2); Fun = b.S(3, 2); }
}

/// <summary>TC 発走時刻変更（45バイト）</summary>
public struct JV_TC_INFO
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public TC_CHANGE TCInfoAfter, TCInfoBefore;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        TCInfoAfter = new(b.At(36)); TCInfoBefore = new(b.At(40));
    }
}

/// <summary>コース変更の距離・トラックコード</summary>
public struct CC_CHANGE
{
    public string Kyori, TruckCd;
    internal CC_CHANGE(JvBytes b) { Kyori = b.S(1, 4); TruckCd = b.S(5, 2); }
}

/// <summary>CC コース変更（50バイト）</summary>
public struct JV_CC_INFO
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public CC_CHANGE CCInfoAfter, CCInfoBefore;
    public string JiyuCd;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        CCInfoAfter = new(b.At(36)); CCInfoBefore = new(b.At(42)); JiyuCd = b.S(48, 1);
    }
}
