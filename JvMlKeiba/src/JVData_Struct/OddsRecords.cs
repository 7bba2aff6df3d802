#nullable disable
namespace JVData_Struct;

// オッズ（O1〜O6）。どれも ヘッダ・競走識別・発表月日時分(28)・登録頭数(36)・出走頭数(38)・発売フラグ(40) で始まる。

/// <summary>組番（単勝は馬番）・オッズ・人気順</summary>
public struct ODDS_INFO
{
    public string Kumi, Odds, Ninki;
    /// <summary>
    /// Alias of Kumi for single-horse pools; it returns the same string.
    /// </summary>
    public readonly string Umaban => Kumi;
    internal ODDS_INFO(JvBytes b, int kumiLen, int oddsLen, int ninkiLen)
    {
        // The fields are contiguous, so kumiLen + oddsLen + ninkiLen must equal the stride passed
        // to A. That is 2+4+2 = 8 for 単勝 and 6+7+4 = 17 for 3連単.
        Kumi = b.S(1, kumiLen); Odds = b.S(kumiLen + 1, oddsLen); Ninki = b.S(kumiLen + oddsLen + 1, ninkiLen);
    }
}

/// <summary>組番（複勝は馬番）・最低オッズ・最高オッズ・人気順</summary>
public struct ODDS_RANGE_INFO
{
    public string Kumi, OddsLow, OddsHigh, Ninki;
    public readonly string Umaban => Kumi;
    internal ODDS_RANGE_INFO(JvBytes b, int kumiLen, int oddsLen, int ninkiLen)
    {
        // OddsLow and OddsHigh share oddsLen, so an entry is kumiLen + 2×oddsLen + ninkiLen. That
        // is 2+4+4+2 = 12 for 複勝 and 4+5+5+3 = 17 for ワイド.
        Kumi = b.S(1, kumiLen); OddsLow = b.S(kumiLen + 1, oddsLen); OddsHigh = b.S(kumiLen + oddsLen + 1, oddsLen);
        Ninki = b.S(kumiLen + 2 * oddsLen + 1, ninkiLen);
    }
}

/// <summary>O1 単複枠オッズ（962バイト）</summary>
public struct JV_O1_ODDS_TANFUKUWAKU
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public string TorokuTosu, ShussoTosu, TanshoFlag, FukushoFlag, WakurenFlag;
    public ODDS_INFO[] OddsTanshoInfo, OddsWakurenInfo;
    public ODDS_RANGE_INFO[] OddsFukushoInfo;
    public string TotalHyosuTansho, TotalHyosuFukusho, TotalHyosuWakuren;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        TorokuTosu = b.S(36, 2); ShussoTosu = b.S(38, 2);
        TanshoFlag = b.S(40, 1); FukushoFlag = b.S(41, 1); WakurenFlag = b.S(42, 1); // 43: 複勝着払キー
        // The blocks run back to back: 44 + 8×28 = 268, 268 + 12×28 = 604, and 604 + 9×36 = 928,
        // where the totals begin.
        OddsTanshoInfo = b.A(44, 8, 28, x => new ODDS_INFO(x, 2, 4, 2));
        OddsFukushoInfo = b.A(268, 12, 28, x => new ODDS_RANGE_INFO(x, 2, 4, 2));
        OddsWakurenInfo = b.A(604, 9, 36, x => new ODDS_INFO(x, 2, 5, 2));
        // The three 11-byte totals end at byte 960 of the 962.
        TotalHyosuTansho = b.S(928, 11); TotalHyosuFukusho = b.S(939, 11); TotalHyosuWakuren = b.S(950, 11);
    }
}

/// <summary>O2 馬連オッズ（2042バイト）</summary>
public struct JV_O2_ODDS_UMAREN
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public string TorokuTosu, ShussoTosu, UmarenFlag, TotalHyosuUmaren;
    public ODDS_INFO[] OddsUmarenInfo;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        TorokuTosu = b.S(36, 2); ShussoTosu = b.S(38, 2); UmarenFlag = b.S(40, 1);
        // 41 + 13×153 = 2030, which is where the total begins.
        OddsUmarenInfo = b.A(41, 13, 153, x => new ODDS_INFO(x, 4, 6, 3));
        TotalHyosuUmaren = b.S(2030, 11);
    }
}

/// <summary>O3 ワイドオッズ（2654バイト）</summary>
public struct JV_O3_ODDS_WIDE
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public string TorokuTosu, ShussoTosu, WideFlag, TotalHyosuWide;
    public ODDS_RANGE_INFO[] OddsWideInfo;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        TorokuTosu = b.S(36, 2); ShussoTosu = b.S(38, 2); WideFlag = b.S(40, 1);
        // 41 + 17×153 = 2642.
        OddsWideInfo = b.A(41, 17, 153, x => new ODDS_RANGE_INFO(x, 4, 5, 3));
        TotalHyosuWide = b.S(2642, 11);
    }
}

/// <summary>O4 馬単オッズ（4031バイト）</summary>
public struct JV_O4_ODDS_UMATAN
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public string TorokuTosu, ShussoTosu, UmatanFlag, TotalHyosuUmatan;
    public ODDS_INFO[] OddsUmatanInfo;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        TorokuTosu = b.S(36, 2); ShussoTosu = b.S(38, 2); UmatanFlag = b.S(40, 1);
        // 41 + 13×306 = 4019.
        OddsUmatanInfo = b.A(41, 13, 306, x => new ODDS_INFO(x, 4, 6, 3));
        TotalHyosuUmatan = b.S(4019, 11);
    }
}

/// <summary>O5 3連複オッズ（12293バイト）</summary>
public struct JV_O5_ODDS_SANREN
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public string TorokuTosu, ShussoTosu, SanrenpukuFlag, TotalHyosuSanrenpuku;
    public ODDS_INFO[] OddsSanrenInfo;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        TorokuTosu = b.S(36, 2); ShussoTosu = b.S(38, 2); SanrenpukuFlag = b.S(40, 1);
        // 41 + 15×816 = 12281.
        OddsSanrenInfo = b.A(41, 15, 816, x => new ODDS_INFO(x, 6, 6, 3));
        TotalHyosuSanrenpuku = b.S(12281, 11);
    }
}

/// <summary>O6 3連単オッズ（83285バイト）</summary>
public struct JV_O6_ODDS_SANRENTAN
{
    public RECORD_ID head;
    public RACE_ID id;
    public MDHM HappyoTime;
    public string TorokuTosu, ShussoTosu, SanrentanFlag, TotalHyosuSanrentan;
    public ODDS_INFO[] OddsSanrentanInfo;

    public void SetDataB(ref string strBuff)
    {
        var b = JvBytes.Of(strBuff);
        head = new(b); id = new(b.At(12)); HappyoTime = new(b.At(28));
        TorokuTosu = b.S(36, 2); ShussoTosu = b.S(38, 2); SanrentanFlag = b.S(40, 1);
        // 41 + 17×4896 = 83273. Each of the 4896 entries is its own slice of one shared byte
        // array.
        OddsSanrentanInfo = b.A(41, 17, 4896, x => new ODDS_INFO(x, 6, 7, 4));
        TotalHyosuSanrentan = b.S(83273, 11);
    }
}
