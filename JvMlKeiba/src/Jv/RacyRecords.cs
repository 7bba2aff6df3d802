/*
 * Plain data holders for race-day announcements: weather and track condition, body weights, jockey
 * changes, course changes, scratches and post-time changes. Each carries HappyoTime. All of them
 * except WeatherInfo carry a RaceCode.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.Jv;

/// <summary>天候馬場状態 (WE) の解析済み値。</summary>
public sealed class WeatherInfo
{
    public string OpenKey = "";
    public Mdhm HappyoTime;
    public string HenkoId = "";
    public Tenko Tenko;
    public Baba ShibaBaba;
    public Baba DirtBaba;

    /// <summary>
    /// HenkoId "1" makes both flags true, "2" only HasTenko, and "3" only HasBaba; any other value
    /// makes both false.
    /// </summary>
    public bool HasTenko => HenkoId is "1" or "2";
    public bool HasBaba => HenkoId is "1" or "3";
}

/// <summary>馬体重発表 (WH)。馬番ごとの馬体重。</summary>
public sealed class BataijuAnnouncement
{
    public RaceCode RaceCode;
    public Mdhm HappyoTime;
    /// <summary>
    /// Keyed by horse number as a plain int rather than Umaban, one Bataiju per horse.
    /// </summary>
    public Dictionary<int, Bataiju> ByUmaban = new();
}

/// <summary>騎手変更情報 (JC)。</summary>
public sealed class KishuChange
{
    public RaceCode RaceCode;
    public Mdhm HappyoTime;
    public Umaban Umaban;
    public string KishuCode = "";
    public string KishuName = "";
    public Kinryo Kinryo;
    public string MinaraiCode = "";
}

/// <summary>コース情報変更 (CC)。</summary>
public sealed class CourseChange
{
    public RaceCode RaceCode;
    public Mdhm HappyoTime;
    public Kyori Kyori;
    public Track Track;
}

/// <summary>取消 (AV) / 競走除外 (JS)。</summary>
public sealed class Scratch
{
    public RaceCode RaceCode;
    public Mdhm HappyoTime;
    public Umaban Umaban;
    public string Bamei = "";
    public ShussoTorikeshi Kubun;
}

/// <summary>発走時刻変更 (TC)。</summary>
public sealed class PostTimeChange
{
    public RaceCode RaceCode;
    public Mdhm HappyoTime;
    public HassoTime HassoTime;
    /// <summary>
    /// Keeps the previous post time alongside HassoTime, which holds the new one.
    /// </summary>
    public HassoTime HassoTimeBefore;
}
