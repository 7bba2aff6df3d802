/*
 * Supplies colors per logic action and the plain data a backtest runs on. YosouBacktestRace copies
 * a Race's codes and distance and can rebuild a Race from them. Its runners expose odds,
 * popularity and named indicator values through ValueOf. YosouBacktestStats accumulates finishes
 * and payouts per mark into rates and return ratios.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Yosou;

/// <summary>印の作用ごとの表示色。</summary>
public static class LogicActionColor
{
    public static Color Of(LogicAction action) => action switch
    {
        LogicAction.Add => Color.FromArgb(47, 125, 50),
        LogicAction.Subtract => Color.FromArgb(198, 40, 40),
        LogicAction.NotJiku => Color.FromArgb(107, 107, 107),
        _ => Color.FromArgb(51, 51, 51),
    };
}

/// <summary>バックテスト用の出走馬（着順・オッズ・人気・指標値・払戻）。</summary>
public sealed class YosouBacktestUma : ILogicUma
{
    public Chakujun Chakujun;
    public Odds Odds;
    public Ninki Ninki;
    public Dictionary<string, double?> Values = new(StringComparer.Ordinal);
    public long TanshoPay;
    public long FukushoPay;

    public string UmaName = "";
    public int Umaban { get; set; }
    public bool IsScratched => Chakujun.IsScratchedIjo;
    public bool IsCounted => Chakujun.CountsInChakudosu;

    /// <summary>
    /// "odds" and "ninki" come from the typed fields and shadow same-named keys in Values. Other
    /// keys match case-sensitively and give null when absent.
    /// </summary>
    public double? ValueOf(string key)
    {
        switch (key)
        {
            case "odds":
                return Odds.HasValue ? Odds.ToF : null;
            case "ninki":
                return Ninki.HasValue ? Ninki.ToI : null;
        }
        return Values.GetValueOrDefault(key);
    }
}

/// <summary>バックテスト用レース（レース条件の最小写像と出走馬）</summary>
public sealed class YosouBacktestRace
{
    public RaceCode RaceCode;
    public string TrackCode = "";
    public string JokenCode = "";
    public string GradeCode = "";
    public string ShubetsuCode = "";
    public string JuryoCode = "";
    public string KigoCode = "";
    public int Kyori;
    public int TorokuTosu;
    public List<YosouBacktestUma> Umas = [];

    /// <summary>
    /// Umas starts empty here, and a missing distance is stored as 0.
    /// </summary>
    public static YosouBacktestRace Of(Race race) => new()
    {
        RaceCode = race.RaceCode,
        TrackCode = race.Track.Code,
        JokenCode = race.Joken.JokenCode,
        GradeCode = race.Joken.GradeCode,
        ShubetsuCode = race.Shubetsu.Code,
        JuryoCode = race.Juryo.Code,
        KigoCode = race.Kigo.Code,
        Kyori = race.Kyori.HasValue ? race.Kyori.ToI : 0,
        TorokuTosu = race.TorokuTosu,
    };

    /// <summary>
    /// Only the copied fields are set, and the distance becomes four digits, so 1600 gives "1600"
    /// and 0 gives "0000".
    /// </summary>
    public Race ToRace()
    {
        var race = new Race
        {
            RaceCode = RaceCode,
            Track = new Track(TrackCode),
            Kyori = new Kyori(Kyori.ToString("0000", System.Globalization.CultureInfo.InvariantCulture)),
            Joken = new Joken(JokenCode, GradeCode),
            Shubetsu = new Shubetsu(ShubetsuCode),
            Juryo = new Juryo(JuryoCode),
            Kigo = new Kigo(KigoCode),
            TorokuTosu = TorokuTosu
        };
        return race;
    }
}

/// <summary>バックテストで印を付けた出走馬。</summary>
public sealed record YosouBacktestEntry(RaceCode RaceCode, YosouBacktestUma Uma, string Mark, bool IsKiri, double Score);

/// <summary>印ごとの成績集計（勝率・連対率・複勝率・回収率）</summary>
public sealed class YosouBacktestStats
{
    public string Label = "";
    public int Count;
    public int Win;
    public int Rentai;
    public int Fukusho;
    public long TanshoPay;
    public long FukushoPay;
    public List<YosouBacktestEntry>? Umas;

    /// <summary>
    /// Uncounted runners are skipped entirely, payouts included. Umas stays null until the first
    /// entry arrives.
    /// </summary>
    public void Add(YosouBacktestUma u, YosouBacktestEntry? entry = null)
    {
        if (!u.IsCounted) return;
        if (entry != null) (Umas ??= []).Add(entry);
        Count++;
        switch (u.Chakujun.OrderOrNull)
        {
            case 1:
                Win++;
                break;
        }
        // The tallies overlap, so a winner raises Win, Rentai and Fukusho.
        if (u.Chakujun.OrderOrNull is >= 1 and <= 2) Rentai++;
        if (u.Chakujun.OrderOrNull is >= 1 and <= 3) Fukusho++;
        TanshoPay += u.TanshoPay;
        FukushoPay += u.FukushoPay;
    }

    /// <summary>
    /// Every ratio is null when no runners were counted.
    /// </summary>
    public double? WinRate => Count > 0 ? (double)Win / Count : null;
    public double? RentaiRate => Count > 0 ? (double)Rentai / Count : null;
    public double? FukushoRate => Count > 0 ? (double)Fukusho / Count : null;
    /// <summary>
    /// Payouts are divided by 100 per counted runner; 4 runners with 560 paid give 1.4.
    /// </summary>
    public double? TanshoReturn => Count > 0 ? TanshoPay / (Count * 100.0) : null;
    public double? FukushoReturn => Count > 0 ? FukushoPay / (Count * 100.0) : null;
}
