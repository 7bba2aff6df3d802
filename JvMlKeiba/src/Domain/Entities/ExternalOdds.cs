/*
 * Holds odds collected from an outside source for one race, one entry per Umaban, alongside a
 * per-horse PageRank score type. CompleteNinki fills in missing Ninki by ranking entries on their
 * odds. The static colors choose between two shades through Theme.Pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JvMlKeiba.Domain.Entities;


/// <summary>
/// 外部から集めた生オッズ（取得元・種別・取得時刻と馬ごとのオッズ/人気）。
/// </summary>
public sealed class ExternalOdds
{
    public RaceCode RaceCode;
    public string Source = "";
    public string Kind = "";
    public DateTime FetchedAt;
    public DateTime? AnnouncedAt;
    public List<ExternalOddsEntry> Entries = [];

    /// <summary>表示用の一行（取得元・時刻）。</summary>
    public string DetailText => $"{Source} {(AnnouncedAt ?? FetchedAt).ToString("MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>人気を欠いたエントリがあればオッズ順で補う。</summary>
    public void CompleteNinki()
    {
        // Nothing changes when every entry already has a Ninki. Otherwise every entry is
        // overwritten with its odds-based rank, including those that already had one.
        if (Entries.All(e => e.Ninki.HasValue)) return;
        // Ranks are keyed by Umaban, so each entry must carry a distinct Umaban for the lookup
        // below to find its own rank.
        var map = Ninki.RankByOdds(Entries.Select(e => (e.Umaban, e.Odds.ToF)));
        foreach (var e in Entries)
            e.Ninki = new Ninki(map[e.Umaban].ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>表示色（オッズチップ文字）。</summary>
    public static System.Drawing.Color TextColor => Theme.Pick(
        System.Drawing.Color.FromArgb(122, 62, 184), System.Drawing.Color.FromArgb(201, 160, 240));
    /// <summary>チップ下地色（オッズチップ）。</summary>
    public static System.Drawing.Color ChipBackColor => Theme.Pick(
        System.Drawing.Color.FromArgb(234, 221, 247), System.Drawing.Color.FromArgb(74, 54, 99));
}

/// <summary>外部生オッズの1馬エントリ。</summary>
public sealed class ExternalOddsEntry
{
    public int Umaban;
    public Odds Odds;
    public Ninki Ninki;
}

/// <summary>レース・馬ごとの PageRank スコア。</summary>
public sealed class GraphPagerank
{
    public RaceCode RaceCode;
    public string UmaCode = "";
    public double Score;
}
