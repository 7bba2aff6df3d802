/*
 * Builds the entries form's layout and defines its info, pedigree, jockey and
 * jockey-plus-running-style tabs. Each tab pairs a column-group schema with a cell-text callback
 * that gets a horse, a group index and an item index, returns display text, and may recolor the
 * cell through the ref style. The info tab reads per-horse records from _infoByUmaCode. The
 * pedigree and running-style tabs read RaceUma features, and the jockey tab reads analytics and
 * derived values. Group and item indexes are positions in the column-group arrays, so reordering
 * columns means changing the matching switch arms too.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Dto;
using Glob = JvMlKeiba.Domain.Analytics.AnalyticsGroups;
using Sel = JvMlKeiba.Domain.Analytics.AnalyticsSelection;

namespace JvMlKeiba.App;

public partial class FormEntries : Form, IPreparedChild, IUmaMarkEditor, IUmaMenuHost
{
    /// <summary>
    /// Layout is suspended first and resumed at the end so that docking and sizing run once.
    /// Controls are added as tabs, tsTabs, panelHeader; WinForms docks the last-added control
    /// first, so the header sits on top, the tab strip sits below it, and tabs fills what remains.
    /// </summary>
    private void InitializeComponent()
    {
        panelHeader = new RaceHeader();
        tsTabs = new TabButtonStrip();
        tabs = new PageTabControl();
        pageKishu = new TabPage();
        gridKishu = new OddsGrid();
        pageChokyoshi = new TabPage();
        gridChokyoshi = new OddsGrid();
        pageChokyoshiKishu = new TabPage();
        gridChokyoshiKishu = new OddsGrid();
        tabs.SuspendLayout();
        pageKishu.SuspendLayout();
        pageChokyoshi.SuspendLayout();
        pageChokyoshiKishu.SuspendLayout();
        SuspendLayout();

        panelHeader.Dock = DockStyle.Top;
        panelHeader.Location = new Point(0, 0);
        panelHeader.Name = "panelHeader";
        panelHeader.TabIndex = 0;

        tsTabs.Dock = DockStyle.Top;
        tsTabs.Location = new Point(0, 58);
        tsTabs.Name = "tsTabs";
        tsTabs.Size = new Size(1000, 28);
        tsTabs.TabIndex = 1;

        tabs.Controls.Add(pageKishu);
        tabs.Controls.Add(pageChokyoshi);
        tabs.Controls.Add(pageChokyoshiKishu);
        tabs.Dock = DockStyle.Fill;
        tabs.Location = new Point(0, 86);
        tabs.Name = "tabs";
        tabs.SelectedIndex = 0;
        tabs.ShowTabs = false;
        tabs.Size = new Size(1000, 412);
        tabs.TabIndex = 2;

        pageKishu.Controls.Add(gridKishu);
        pageKishu.Location = new Point(4, 4);
        pageKishu.Name = "pageKishu";
        pageKishu.Size = new Size(992, 404);
        pageKishu.TabIndex = 1;
        pageKishu.Text = "騎手";

        gridKishu.Dock = DockStyle.Fill;
        gridKishu.Location = new Point(0, 0);
        gridKishu.Name = "gridKishu";
        gridKishu.Size = new Size(992, 404);
        gridKishu.TabIndex = 0;

        pageChokyoshi.Controls.Add(gridChokyoshi);
        pageChokyoshi.Location = new Point(4, 4);
        pageChokyoshi.Name = "pageChokyoshi";
        pageChokyoshi.Size = new Size(992, 404);
        pageChokyoshi.TabIndex = 2;
        pageChokyoshi.Text = "調教師";

        gridChokyoshi.Dock = DockStyle.Fill;
        gridChokyoshi.Location = new Point(0, 0);
        gridChokyoshi.Name = "gridChokyoshi";
        gridChokyoshi.Size = new Size(992, 404);
        gridChokyoshi.TabIndex = 0;

        pageChokyoshiKishu.Controls.Add(gridChokyoshiKishu);
        pageChokyoshiKishu.Location = new Point(4, 4);
        pageChokyoshiKishu.Name = "pageChokyoshiKishu";
        pageChokyoshiKishu.Size = new Size(992, 404);
        pageChokyoshiKishu.TabIndex = 3;
        pageChokyoshiKishu.Text = "調＋騎";

        gridChokyoshiKishu.Dock = DockStyle.Fill;
        gridChokyoshiKishu.Location = new Point(0, 0);
        gridChokyoshiKishu.Name = "gridChokyoshiKishu";
        gridChokyoshiKishu.Size = new Size(992, 404);
        gridChokyoshiKishu.TabIndex = 0;

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1000, 560);
        Controls.Add(tabs);
        Controls.Add(tsTabs);
        Controls.Add(panelHeader);
        Name = "FormEntries";
        Text = "出馬表";
        pageKishu.ResumeLayout(false);
        pageChokyoshi.ResumeLayout(false);
        pageChokyoshiKishu.ResumeLayout(false);
        tabs.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    // ---------- 情報 ----------

    internal static EntriesColumnGroup[] InfoColumnGroups() =>
    [
        new("馬主・生産者",
            [
                new("馬主", ColWidth.Full(12), HorizontalAlignment.Left),
                new("生産者", ColWidth.Full(18), HorizontalAlignment.Left),
            ],
            Id: "zt5v6cmi",
            ColumnIds: EntriesColumnGroup.Ids("m0s8ek0c", "all17wtu")),
        new("馬名の意味",
            [new("馬名の意味", ColWidth.Full(24), HorizontalAlignment.Left)],
            Id: "lku7dv51",
            ColumnIds: EntriesColumnGroup.Ids("ngn8e8fi")),
        new("市場取引（いちばん新しい取引）",
            [
                new("市場", ColWidth.Full(12), HorizontalAlignment.Left),
                new("年", (ColWidth)5, HorizontalAlignment.Center),
                new("取引時", (ColWidth)5, HorizontalAlignment.Center),
                new("価格(万)", (ColWidth)8, HorizontalAlignment.Right),
                new("取引数", (ColWidth)5, HorizontalAlignment.Right),
            ],
            Id: "vfxkf077",
            ColumnIds: EntriesColumnGroup.Ids("vfxkf077", "v95mcp43", "qa53vam8", "bigkqcij", "uad7szph")),
    ];

    /// <summary>
    /// InfoShokinTarget serves both as the tab-level target and, through OpenInfoCell, as the
    /// handler for opening a clicked cell.
    /// </summary>
    private EntriesTab AddInfoTab() => new(AddPage("情報"), InfoColumnGroups(),
        InfoCellText, OpenUma, EntriesLeft.Basic, sortKey: InfoSortKey,
        openCell: OpenInfoCell) { TabId = InfoTabId, TabShokinTarget = InfoShokinTarget };

    /// <summary>
    /// Returns null when the horse code has no entry in the info dictionary; every caller tolerates
    /// this through null-conditional access.
    /// </summary>
    private UmaInfo? InfoOf(RaceUma h) =>
        _infoByUmaCode.TryGetValue(h.UmaCode, out var u) ? u : null;

    /// <summary>
    /// The owner name comes from the race entry itself, while the breeder, name meaning and sales
    /// come from the info record. With no latest sale, only the count column (item 4) shows "0" and
    /// the rest stay blank. The year keeps the first four characters of FromDate, so "20230715"
    /// gives "2023" and a shorter string gives "". Item 4 can dereference u because a non-null sale
    /// implies a non-null record.
    /// </summary>
    private string InfoCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        var u = InfoOf(h);

        if (group == 0) return item == 0 ? Or(h.BanushiName) : Or(u?.BreederName);
        if (group == 1) return Or(u?.NameOrigin);

        var s = u?.LatestSale;
        if (s is null) return item == 4 ? "0" : "";
        return item switch
        {
            0 => Or(s.SaleName),
            1 => s.FromDate.Length >= 4 ? s.FromDate[..4] : "",
            2 => Or(s.BareiText),
            3 => s.PriceManText,
            _ => u!.Sales.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Turns null into "" so every cell gets a string.
    /// </summary>
    private static string Or(string? s) => string.IsNullOrEmpty(s) ? "" : s;

    /// <summary>
    /// Only the market group's year, price and trade-count columns get a custom key, and all three
    /// sort descending; every other column returns null. The year key parses the same
    /// four-character prefix shown in the cell, and a missing sale or a short date becomes a null
    /// key.
    /// </summary>
    private EntriesSortKey? InfoSortKey(int group, int item)
    {
        if (group != 2) return null;
        return item switch
        {
            1 => EntriesSortKey.Desc(h =>
                InfoOf(h)?.LatestSale is { FromDate.Length: >= 4 } s
                    ? double.Parse(s.FromDate[..4], System.Globalization.CultureInfo.InvariantCulture)
                    : null),
            3 => EntriesSortKey.Desc(h => InfoOf(h)?.LatestSale?.PriceMan),
            4 => EntriesSortKey.Desc(h => InfoOf(h)?.Sales.Count is { } n ? n : null),
            _ => null,
        };
    }

    /// <summary>
    /// Returns whatever ShokinMasterMenu.Open reports for the target built by InfoShokinTarget,
    /// including when that target is null.
    /// </summary>
    private bool OpenInfoCell(RaceUma h, int group, int item) =>
        ShokinMasterMenu.Open(_main, InfoShokinTarget(h, group, item));

    // 馬主・生産者だけが対象。市場と馬名の意味は対象外。
    private ShokinMasterTarget? InfoShokinTarget(RaceUma h, int group, int item) => group == 0
        ? item switch
        {
            0 => ShokinMasterTarget.Banushi(h.BanushiCode),
            1 => ShokinMasterTarget.Breeder(InfoOf(h)?.BreederCode),
            _ => null,
        }
        : null;

    // ---------- 血統タブ ----------

    internal static EntriesColumnGroup[] KettoColumnGroups()
    {
        // A local function, so each of the three stat groups gets its own fresh array of the same
        // nine columns.
        GridColumn[] Stats() =>
        [
            new("1", (ColWidth)3, HorizontalAlignment.Right),
            new("2", (ColWidth)3, HorizontalAlignment.Right),
            new("3", (ColWidth)3, HorizontalAlignment.Right),
            new("外", (ColWidth)4, HorizontalAlignment.Right),
            new("勝率", ColWidth.Percent, HorizontalAlignment.Right),
            new("連率", ColWidth.Percent, HorizontalAlignment.Right),
            new("複率", ColWidth.Percent, HorizontalAlignment.Right),
            new("logit", (ColWidth)5, HorizontalAlignment.Right),
            new("平距", (ColWidth)4, HorizontalAlignment.Right),
        ];

        // One shared array of column ids, reused by all three stat groups.
        string[] kaikatsu = EntriesColumnGroup.Ids("q5nl1f06", "qyfejx2p", "o9d8xmli", "y26vi64r", "ld0mhk8p", "u4xkjy3s", "jau1muaz", "n66sptd2", "wg9ftmfq");

        // Group 0 holds the six pedigree text columns, and groups 1 to 3 are stat blocks that
        // KettoCellText maps to KettoGroups[group - 1].
        return
        [
            new("血統",
                [
                    new("父", ColWidth.Full(9), HorizontalAlignment.Left),
                    new("父系統", ColWidth.Full(10), HorizontalAlignment.Left),
                    new("母", ColWidth.Full(9), HorizontalAlignment.Left),
                    new("母成績", ColWidth.Full(9), HorizontalAlignment.Left),
                    new("母父", ColWidth.Full(9), HorizontalAlignment.Left),
                    new("母父系統", ColWidth.Full(10), HorizontalAlignment.Left),
                ],
                Id: KettoTabId,
                ColumnIds: EntriesColumnGroup.Ids("zch613gh", "b508alrk", "f7kvd74q", "xe2izmss", "yo6x55ng", "n352qhz3")),
            new("", Stats(), Id: "zch613gh", ColumnIds: kaikatsu),
            new("", Stats(), Id: "oyern96y", ColumnIds: kaikatsu),
            new("", Stats(), Id: "nl128c77", ColumnIds: kaikatsu),
        ];
    }

    /// <summary>
    /// The grid is stored before subscribing because RepaintKetto dereferences _kettoGrid when
    /// lineage colors change.
    /// </summary>
    private EntriesTab AddKettoTab()
    {
        _kettoGrid = AddPage("血統");
        _main.Services.Ketto.KeitoColorsChanged += RepaintKetto;
        _kettoTab = new EntriesTab(_kettoGrid, KettoColumnGroups(), KettoCellText,
            OpenUma, EntriesLeft.Basic,
            openCell: OpenKettoCell) { TabId = KettoTabId };
        return _kettoTab;
    }

    /// <summary>
    /// Yields four titles, one per column group: pedigree, track type, place with type, and
    /// condition with type. A null race leaves the type part empty.
    /// </summary>
    private string[] KettoTitles(Race? race)
    {
        var typ = race?.Track.TypeName ?? "";

        return ["血統", typ, $"{RaceCode.Place.ToS()}・{typ}", $"{race?.Joken.ToS()}・{typ}"];
    }

    private void RepaintKetto()
    {
        _kettoGrid!.Invalidate();
    }

    /// <summary>父・母父のセルからその繁殖馬を開く。</summary>
    private bool OpenKettoCell(RaceUma h, int group, int item)
    {
        // Only the pedigree group can open a breeding horse. The dam columns (items 2 and 3) fall
        // through to an empty code and return false.
        if (group != 0) return false;

        var (code, name) = item switch
        {
            0 or 1 => (h.FCode, h.FName),
            4 or 5 => (h.MfCode, h.MfName),
            _ => ("", ""),
        };
        if (code == "") return false;

        _main.ShowHanshoku(code, name);
        return true;
    }

    /// <summary>
    /// Lineage cells (items 1 and 5) get their color from the current lineage palette. Stat groups
    /// look up a result set by feature key, and a missing set blanks the whole row of that block.
    /// </summary>
    private string KettoCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        string Count(int? n) => n?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        string Percent(double? v) => RateText.OfRatio(v, "");

        if (group == 0)
        {
            if (item is 1 or 5)
            {
                var keito = item == 1 ? h.FKeito : h.MfKeito;
                CellColors.PaintKeito(ref style, keito, _main.Services.Ketto.GetKeitoColors());
                return keito?.DisplayName ?? "";
            }
            var info = item switch
            {
                0 => h.FName,
                2 => h.MName,
                3 => h.MRecord,
                _ => h.MfName,
            };
            return info == "" ? "" : info;
        }

        var key = KettoGroups[group - 1];
        var r = h.Features?.Chaku(key);
        if (r is null) return "";

        switch (item)
        {
            case 0: return Count(r.Chaku1);
            case 1: return Count(r.Chaku2);
            case 2: return Count(r.Chaku3);
            case 3: return Count(r.Chakugai);

            case 4:
                if (r.Win.Raw is null) return "";
                // Only the "sire_same_place_same_track" block shows the smoothed win rate. The raw
                // null check above still blanks it whenever the raw rate is missing.
                var winText = key == "sire_same_place_same_track" ? r.Win.Smoothed : r.Win.Raw;
                return Percent(winText);
            case 5:
                // The second-place rate both colors the cell by rank and supplies the text.
                if (r.Rentai.Raw is { } rentai)
                {
                    CellColors.PaintRank(ref style, Rank.OfRentaiRatio(rentai));
                }
                return Percent(r.Rentai.Raw);
            case 6:
                return Percent(r.Fukusho.Raw);
            case 7:
                if (r.Fukusho.Logit is not { } logit) return "";
                return PyMath.Format(logit, 2);
            default:
                // The average-distance feature name is built from the block key, so key "x" reads
                // "x_avg_kyori_fukusho". h.Features is non-null here because r came from it.
                if (h.Features.Get($"{key}_avg_kyori_fukusho") is not { } dist) return "";
                return PyMath.Format(dist, 0);
        }
    }

    /// <summary>
    /// A row counts only when jockey analytics exist with a positive overall total. The block index
    /// is cast to KishuBlock before it is resolved.
    /// </summary>
    private void SetUpKishuTab()
    {
        _kishuTab = new EntriesStatsTab(gridKishu, KishuTabId, KishuBlockIds,
            h => h.KishuAnalytics is not null && h.KishuAnalytics.All.Total > 0,
            (h, b) => KishuBlockValue(h, (KishuBlock)b), OpenUma);
    }

    private void ReloadKishuTab(Race race)
    {
        // Builds thirteen titles: a two-year place, type and distance block, then one-year blocks
        // (overall, turf, dirt, place, condition, same gate), then overall, turf and dirt blocks
        // for the last 30 and last 60 days.
        var (place, typ, jk, joken) = EntriesStatsTab.TitleParts(RaceCode, race);

        _kishuTab!.Reload(_entries,
        [
            $"{place}・{typ}・{jk}m（過去2年）",
            "総合（過去1年）",
            "芝（過去1年）",
            "ダート（過去1年）",
            $"{place}・{typ}（過去1年）",
            $"{joken}・{typ}（過去1年）",
            $"同一枠・{typ}（過去1年）",
            "総合（直近30日）",
            "芝（直近30日）",
            "ダート（直近30日）",
            "総合（直近60日）",
            "芝（直近60日）",
            "ダート（直近60日）",
        ]);
    }

    /// <summary>
    /// Resolves a block from one of three sources: derived same-place-track-distance counts, recent
    /// 30/60-day analytics, or one-year analytics. The derived and recent blocks pass "0" as the
    /// third argument and the yearly blocks pass "".
    /// </summary>
    private StatsBlockValue KishuBlockValue(RaceUma h, KishuBlock block)
    {
        if (block == KishuBlock.SamePlaceTrackKyori)
        {
            var d = h.Derived;

            // A missing total marks the block as empty, while missing individual placing counts
            // default to 0 once a total exists.
            if (d?.KishuSamePlaceTrackKyoriTotal is null)
            {
                return new StatsBlockValue(null, null, "0");
            }

            return new StatsBlockValue(
                new ChakuCount(
                    d.KishuSamePlaceTrackKyoriTotal.Value,
                    d.KishuSamePlaceTrackKyoriChaku1 ?? 0,
                    d.KishuSamePlaceTrackKyoriChaku2 ?? 0,
                    d.KishuSamePlaceTrackKyoriChaku3 ?? 0,
                    d.KishuSamePlaceTrackKyoriChakugai ?? 0),
                [
                    d.KishuSamePlaceTrackKyoriWinRatio,
                    d.KishuSamePlaceTrackKyoriRentaiRatio,
                    d.KishuSamePlaceTrackKyoriFukushoRatio,
                ],
                "0");
        }

        if (block is KishuBlock.D30 or KishuBlock.D30Shiba or KishuBlock.D30Dirt
            or KishuBlock.D60 or KishuBlock.D60Shiba or KishuBlock.D60Dirt)
        {
            if (h.KishuRecentAnalytics is not { } rr)
            {
                return new StatsBlockValue(null, null, "0");
            }

            var recentKey = block switch
            {
                KishuBlock.D30 => "d30",
                KishuBlock.D30Shiba => "d30_shiba",
                KishuBlock.D30Dirt => "d30_dirt",
                KishuBlock.D60 => "d60",
                KishuBlock.D60Shiba => "d60_shiba",
                _ => "d60_dirt",
            };

            return StatsBlockValue.Of(rr[recentKey], (n, t) => KishuRecentAnalytics.Ratio(n, t), "0");
        }

        var key = KishuYearGroup(h, block);
        // A yearly key unknown to the analytics groups gets the same empty value as a key that
        // cannot be resolved.
        if (key is null || Glob.Find(key) < 0) return new StatsBlockValue(null, null, "");

        return StatsBlockValue.Of(h.KishuAnalytics![key], ChakuCount.Ratio, "");
    }

    /// <summary>
    /// Maps each yearly block to its key prefix, with "" for the overall block, and leaves the
    /// final key to Sel.YearGroup using the horse's race.
    /// </summary>
    private static string? KishuYearGroup(RaceUma h, KishuBlock block)
    {
        var prefix = block switch
        {
            KishuBlock.All => "",
            KishuBlock.Shiba => "shiba_",
            KishuBlock.Dirt => "dirt_",
            KishuBlock.SamePlaceTrack => "same_place_same_track_",
            KishuBlock.SameJoukenTrack => "same_jouken_same_track_",
            KishuBlock.SameWakuTrack => "same_wakuban_same_track_",
            _ => null,
        };

        return Sel.YearGroup(prefix, h.Race, h);
    }

    /// <summary>騎手＋脚質の4ブロックは同じ8列のスキーマを共有する。</summary>
    internal static EntriesColumnGroup[] KishuKyakushitsuColumnGroups()
    {
        // One total column, five running-style ratios with the front-runner-plus-stalker
        // combination in the middle, and average corner-3 and corner-4 positions. Widths are
        // measured from sample text such as "0.00".
        GridColumn[] Columns() =>
        [
            new("総", (ColWidth)4, HorizontalAlignment.Right),
            new("逃", ColWidth.Text("0.00"), HorizontalAlignment.Right), new("先", ColWidth.Text("0.00"), HorizontalAlignment.Right),
            new("計", ColWidth.Text("0.00"), HorizontalAlignment.Right), new("差", ColWidth.Text("0.00"), HorizontalAlignment.Right),
            new("追", ColWidth.Text("0.00"), HorizontalAlignment.Right),
            new("3C", ColWidth.Text("18.00"), HorizontalAlignment.Right), new("4C", ColWidth.Text("18.00"), HorizontalAlignment.Right),
        ];

        // There is one group per prefix, but taisen holds only four ids, so the prefix list must
        // stay at four entries.
        var groups = new EntriesColumnGroup[KishuKyakushitsuPrefixes.Length];
        string[] taisen = EntriesColumnGroup.Ids("bko4lpbs", "oyjjutjg", "razak49r", "npo2bq3q");
        for (var i = 0; i < groups.Length; i++)
        {
            groups[i] = new EntriesColumnGroup("", Columns(),
                Id: taisen[i],
                ColumnIds: EntriesColumnGroup.Ids(
                    "uad7szph", "dgziisrf", "nuh3vek2", "xcdy2qxd", "j24tldez", "q0u4lsz2", "zzx41t7b", "slk67npp"));
        }

        return groups;
    }

    private void AddKishuKyakushitsuTab() => _kishuKyakushitsuTab = new EntriesTab(
        AddPage("騎手＋脚質"), KishuKyakushitsuColumnGroups(), KishuKyakushitsuCellText,
        OpenUma, EntriesLeft.Basic) { TabId = KishuKyakushitsuTabId };

    private static string[] KishuKyakushitsuTitles(Race? race)
    {
        var typ = race?.Track.TypeName ?? "";

        return
        [
            "総合（過去1年）", $"{typ}（過去1年）",
            $"{typ}・5人気以内（過去1年）", $"{typ}・上位70%（過去1年）",
        ];
    }

    /// <summary>
    /// Horses without jockey analytics, or with a zero total, show "0" in every cell, and horses
    /// without features show blanks. Each value is read as "kishu_kyakushitsu_" plus the group's
    /// prefix plus a suffix.
    /// </summary>
    private static string KishuKyakushitsuCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        if (h.KishuAnalytics is not { } ka || ka.All.Total <= 0) return "0";
        if (h.Features is not { } f) return "";
        var name = "kishu_kyakushitsu_" + KishuKyakushitsuPrefixes[group];

        string KkRatio(string key) => f.Ranked(name + key).Value is { } v ? PyMath.Format(v, 2) : "";

        switch (item)
        {
            case 0:
                // The total is truncated to an integer for display.
                return f.Get(name + "total") is { } t ? ((int)t).ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            case 1: return KkRatio("nige_ratio");
            case 2: return KkRatio("senko_ratio");
            case 3:
                // 逃げ＋先行の比率でランク着色する（最後のブロックは除く）。
                if (group != 3 && f.Ranked(name + "nige_senko_ratio").Value is { } escapeRate)
                {
                    CellColors.PaintRank(ref style, Rank.OfNigeSenkoRatio(escapeRate));
                }

                return KkRatio("nige_senko_ratio");
            case 4: return KkRatio("sashi_ratio");
            case 5: return KkRatio("oikomi_ratio");
            case 6: return KkRatio("corner3_avg");
            default: return KkRatio("corner4_avg");
        }
    }
}
