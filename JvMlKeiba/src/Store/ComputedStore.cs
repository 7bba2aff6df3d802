/*
 * Opens every precomputed analytics store under the computed folder of the data root, plus the
 * comment and mark stores, which live in a separate folder that screenshot mode can redirect. The
 * constructor builds each store from three things: a folder, a file name, and a natural key made
 * by joining string fields of the record. Per-entity stores also get a secondary index, which
 * display code uses to look up every row for one horse, jockey, trainer or breeding number. One
 * readOnly flag is passed to every StructStore so that a reader process opens the whole bundle the
 * same way. Dispose releases the stores as a group.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Store;

/// <summary>
/// <c>computed/</c> ストアの束。表示系はここから <see cref="StructStore{T}"/> のセカンダリ索引で引く。
/// コメント・マーク系は <see cref="CommentDir"/> 配下に置く。
/// </summary>
public sealed class ComputedStore : IDisposable
{
    /// <summary>
    /// Index names shared by several stores. ByUma is used by RaceUmaDerived, UmaRating, the
    /// RI/FI/LI stores, RaceUmaComment and RaceUmaMark. ByKishu is used only by KishuAnalytics and
    /// KishuRecentAnalytics. Callers must ask each store for an index name it was actually built
    /// with.
    /// </summary>
    public const string ByUma = "ByUma";
    /// <summary>
    /// KishuKyakushitsuAnalytics has the same key shape as the other jockey stores but is built
    /// without this index.
    /// </summary>
    public const string ByKishu = "ByKishu";
    /// <summary>
    /// Registered only on ChokyoshiAnalytics and ChokyoshiDerivedAnalytics. ChokyoshiKishuAnalytics
    /// has no secondary index.
    /// </summary>
    public const string ByChokyoshi = "ByChokyoshi";
    /// <summary>繁殖登録番号ごとのルックアップのセカンダリ索引</summary>
    public const string ByHanshoku = "ByHanshoku";

    /// <summary>
    /// The computed subfolder of dataRoot, which holds every analytics store. Comment and mark
    /// stores are not kept here.
    /// </summary>
    public string Dir { get; }

    /// <summary>出走馬ごとの派生レコード。自然キー: race + uma</summary>
    public StructStore<RaceUmaDerivedRecord> RaceUmaDerived { get; }

    /// <summary>当日騎手集計。自然キー: race_date + kishu_code</summary>
    public StructStore<KishuAnalyticsRecord> KishuAnalytics { get; }

    /// <summary>当日騎手直近集計。自然キー: race_date + kishu_code</summary>
    public StructStore<KishuRecentAnalyticsRecord> KishuRecentAnalytics { get; }

    /// <summary>当日調教師集計。自然キー: race_date + chokyoshi_code</summary>
    public StructStore<ChokyoshiAnalyticsRecord> ChokyoshiAnalytics { get; }

    /// <summary>調教師 x 騎手のペア集計。自然キー: race_date + chokyoshi_code + kishu_code</summary>
    public StructStore<ChokyoshiKishuAnalyticsRecord> ChokyoshiKishuAnalytics { get; }

    /// <summary>調教師派生集計。自然キー: race_date + chokyoshi_code</summary>
    public StructStore<ChokyoshiDerivedAnalyticsRecord> ChokyoshiDerivedAnalytics { get; }

    /// <summary>当日繁殖（父）集計。自然キー: race_date + hansyoku_num</summary>
    public StructStore<HanshokuAnalyticsRecord> SireAnalytics { get; }

    /// <summary>当日繁殖（母父）集計。<see cref="SireAnalytics"/> 参照。
    /// 自然キー: race_date + hansyoku_num</summary>
    public StructStore<HanshokuAnalyticsRecord> BmsAnalytics { get; }

    /// <summary>出走馬ごとのラップ記録。自然キー: race + uma</summary>
    public StructStore<RaceUmaLapRecord> RaceUmaLap { get; }

    /// <summary>騎手脚質集計。自然キー: race_date + kishu_code</summary>
    public StructStore<KishuKyakushitsuAnalyticsRecord> KishuKyakushitsuAnalytics { get; }

    /// <summary>コース別集計。自然キー: race_date + jyo_cd + track_cd + kyori</summary>
    public StructStore<CourseAnalyticsRecord> CourseAnalytics { get; }

    /// <summary>馬レーティング。自然キー: race + uma</summary>
    public StructStore<UmaRatingRecord> UmaRating { get; }

    /// <summary>RI。自然キー: race + uma</summary>
    public StructStore<RaceUmaRiRecord> RaceUmaRi { get; }

    /// <summary>FI。自然キー: race + uma</summary>
    public StructStore<RaceUmaRiRecord> RaceUmaFi { get; }

    /// <summary>LI。自然キー: race + uma</summary>
    public StructStore<RaceUmaRiRecord> RaceUmaLi { get; }

    /// <summary>レースレベル。自然キー: race</summary>
    public StructStore<RaceLevelRecord> RaceLevel { get; }

    /// <summary>出走馬コメント。自然キー: race + uma</summary>
    public StructStore<RaceUmaCommentRecord> RaceUmaComment { get; }

    /// <summary>出走馬コメントの本文ヒープ（race_uma_comment.text）</summary>
    public TextHeap RaceUmaCommentText { get; }

    /// <summary>出走馬マーク。自然キー: race + uma</summary>
    public StructStore<RaceUmaMarkRecord> RaceUmaMark { get; }

    /// <summary>レースコメント。自然キー: race</summary>
    public StructStore<RaceCommentRecord> RaceComment { get; }

    /// <summary>レースコメントの本文ヒープ（race_comment.text）</summary>
    public TextHeap RaceCommentText { get; }

    /// <summary>
    /// Folder used by the comment, mark and race-comment stores and their text heaps. In screenshot
    /// mode it points at an empty scratch folder instead of dataRoot/comments.
    /// </summary>
    public string CommentDir { get; }

    /// <summary>
    /// Set to ScreenshotDir/_empty_bets whenever a screenshot folder is configured; otherwise it is
    /// dataRoot/bets. No command-line flag switches it back to the real folder.
    /// </summary>
    public string BakenDir { get; }

    /// <summary>
    /// Always dataRoot/ipat, even in screenshot mode.
    /// </summary>
    public string IpatDir { get; }

    /// <summary>馬別戦績グラフのページランク列。自然キー: race + uma</summary>
    public StructStore<GraphPagerankRecord> GraphPagerank { get; }

    /// <summary>当日坂路時系列統計。自然キー: ChokyoDate(yyyymmdd) + TcKubun</summary>
    public StructStore<HanroDailyStatsRecord> HanroDailyStats { get; }

    /// <summary>追い切りの坂路日別統計。自然キー: ChokyoDate(yyyymmdd) + TcKubun</summary>
    public StructStore<HanroDailyStatsRecord> HanroOikiriDailyStats { get; }

    /// <summary>当日ウッド時系列統計。自然キー: ChokyoDate(yyyymmdd) + TcKubun + Course</summary>
    public StructStore<WoodDailyStatsRecord> WoodDailyStats { get; }

    /// <summary>
    /// readOnly is passed to every StructStore through its ReadOnly initializer. It also stops the
    /// constructor from deleting the leftover screenshot comment folder.
    /// </summary>
    public ComputedStore(string dataRoot, bool readOnly = false)
    {
        // Every analytics store below is opened relative to this folder, so Dir must be assigned
        // first.
        Dir = Path.Combine(dataRoot, "computed");

        // Natural keys are plain string concatenations with no separator. Two records count as the
        // same key exactly when the joined strings are equal.
        RaceUmaDerived = new StructStore<RaceUmaDerivedRecord>(Dir, "race_uma_derived",
            r => r.RaceCodeS + r.UmaCodeS,
            new StructIndex<RaceUmaDerivedRecord>(ByUma, r => r.UmaCodeS))
        { ReadOnly = readOnly };
        // The daily jockey store is keyed by date plus jockey code, while the ByKishu index uses
        // the jockey code alone. That index therefore returns one row per date for a given jockey.
        KishuAnalytics = new StructStore<KishuAnalyticsRecord>(Dir, "kishu_analytics",
            r => r.RaceDateS + r.KishuCodeS,
            new StructIndex<KishuAnalyticsRecord>(ByKishu, r => r.KishuCodeS))
        { ReadOnly = readOnly };
        KishuRecentAnalytics = new StructStore<KishuRecentAnalyticsRecord>(Dir, "kishu_recent_analytics",
            r => r.RaceDateS + r.KishuCodeS,
            new StructIndex<KishuRecentAnalyticsRecord>(ByKishu, r => r.KishuCodeS))
        { ReadOnly = readOnly };
        ChokyoshiAnalytics = new StructStore<ChokyoshiAnalyticsRecord>(Dir, "chokyoshi_analytics",
            r => r.RaceDateS + r.ChokyoshiCodeS,
            new StructIndex<ChokyoshiAnalyticsRecord>(ByChokyoshi, r => r.ChokyoshiCodeS))
        { ReadOnly = readOnly };
        // Keyed by date, trainer and jockey. With no index, lookups must go through the full
        // composite key or a scan.
        ChokyoshiKishuAnalytics = new StructStore<ChokyoshiKishuAnalyticsRecord>(Dir, "chokyoshi_kishu_analytics",
            r => r.RaceDateS + r.ChokyoshiCodeS + r.KishuCodeS)
        { ReadOnly = readOnly };
        ChokyoshiDerivedAnalytics = new StructStore<ChokyoshiDerivedAnalyticsRecord>(Dir, "chokyoshi_derived_analytics",
            r => r.RaceDateS + r.ChokyoshiCodeS,
            new StructIndex<ChokyoshiDerivedAnalyticsRecord>(ByChokyoshi, r => r.ChokyoshiCodeS))
        { ReadOnly = readOnly };
        // Sire and broodmare-sire rows share one record type and the same key shape; only the file
        // name differs. HanshokuAnalytics(kind) selects between the two stores.
        SireAnalytics = new StructStore<HanshokuAnalyticsRecord>(Dir, "sire_analytics",
            r => r.RaceDateS + r.HanshokuNumS,
            new StructIndex<HanshokuAnalyticsRecord>(ByHanshoku, r => r.HanshokuNumS))
        { ReadOnly = readOnly };
        BmsAnalytics = new StructStore<HanshokuAnalyticsRecord>(Dir, "bms_analytics",
            r => r.RaceDateS + r.HanshokuNumS,
            new StructIndex<HanshokuAnalyticsRecord>(ByHanshoku, r => r.HanshokuNumS))
        { ReadOnly = readOnly };

        // These stores are opened without a secondary index and are reached only by their natural
        // key.
        RaceUmaLap = new StructStore<RaceUmaLapRecord>(Dir, "race_uma_lap", r => r.RaceCodeS + r.UmaCodeS) { ReadOnly = readOnly };
        KishuKyakushitsuAnalytics = new StructStore<KishuKyakushitsuAnalyticsRecord>(Dir, "kishu_kyakushitsu_analytics",
            r => r.RaceDateS + r.KishuCodeS) { ReadOnly = readOnly };
        CourseAnalytics = new StructStore<CourseAnalyticsRecord>(Dir, "course_analytics",
            r => r.RaceDateS + r.JyoCDS + r.TrackCDS + r.KyoriS) { ReadOnly = readOnly };

        GraphPagerank = new StructStore<GraphPagerankRecord>(Dir, "graph_pagerank", r => r.RaceCodeS + r.UmaCodeS) { ReadOnly = readOnly };

        // Daily training stats are keyed by the training date and TcKubun rather than by race.
        // Both hill stores share one record type and differ only in file name.
        HanroDailyStats = new StructStore<HanroDailyStatsRecord>(Dir, "hanro_daily_stats",
            r => r.ChokyoDateS + r.TcKubunS) { ReadOnly = readOnly };
        HanroOikiriDailyStats = new StructStore<HanroDailyStatsRecord>(Dir, "hanro_oikiri_daily_stats",
            r => r.ChokyoDateS + r.TcKubunS) { ReadOnly = readOnly };
        // The wood-course key adds Course on top of the date and TcKubun used by the hill stores.
        WoodDailyStats = new StructStore<WoodDailyStatsRecord>(Dir, "wood_daily_stats",
            r => r.ChokyoDateS + r.TcKubunS + r.CourseS) { ReadOnly = readOnly };

        // スクショ時は comments/ の代わりに空ディレクトリを参照させる（コメント/マーク未取得相当で描画）。
        // 例外 = --shot-comments 指定時で、この場合はアプリと同じ実 comments/ を読む。
        bool hon = AppConfig.ScreenshotDir != null && Array.IndexOf(AppConfig.Args, "--shot-comments") < 0;
        // For example, with a screenshot folder set and no --shot-comments argument, hon is true
        // and the path becomes ScreenshotDir/_empty_comments. If the flag is present, or no
        // screenshot folder is set, the path is dataRoot/comments.
        var commentDir = hon
            ? Path.Combine(AppConfig.ScreenshotDir!, "_empty_comments")
            : Path.Combine(dataRoot, "comments");
        // The deletion runs before any comment store or text heap below is constructed, so none of
        // them can open files from an earlier screenshot run. A read-only instance leaves the
        // folder as it is.
        if (hon && !readOnly && Directory.Exists(commentDir)) Directory.Delete(commentDir, true);  // 残骸掃除
        // CommentDir is exposed as the same path the comment stores are built on, so files callers
        // place beside them land in the same folder.
        CommentDir = commentDir;
        // スクショ時は賭け記録も空ディレクトリを参照させる（購入額・払戻額が無い = 未取得扱い）。
        BakenDir = AppConfig.ScreenshotDir != null ? Path.Combine(AppConfig.ScreenshotDir, "_empty_bets") : Path.Combine(dataRoot, "bets");

        // IpatDir is only a path; the constructor opens nothing under it.
        IpatDir = Path.Combine(dataRoot, "ipat");

        var commentsDir = commentDir;
        // Comment and mark stores use commentsDir, not Dir, so screenshot redirection applies to
        // them but not to the analytics stores.
        RaceUmaComment = new StructStore<RaceUmaCommentRecord>(commentsDir, "race_uma_comment",
            r => r.RaceCodeS + r.UmaCodeS,
            new StructIndex<RaceUmaCommentRecord>(ByUma, r => r.UmaCodeS))
        { ReadOnly = readOnly };
        // The comment body lives in a separate text heap file next to the struct store, in the
        // same redirected folder.
        RaceUmaCommentText = new TextHeap(Path.Combine(commentDir, "race_uma_comment.text"));
        RaceUmaMark = new StructStore<RaceUmaMarkRecord>(commentsDir, "race_uma_mark",
            r => r.RaceCodeS + r.UmaCodeS,
            new StructIndex<RaceUmaMarkRecord>(ByUma, r => r.UmaCodeS))
        { ReadOnly = readOnly };
        RaceComment = new StructStore<RaceCommentRecord>(commentsDir, "race_comment",
            r => r.RaceCodeS)
        { ReadOnly = readOnly };
        RaceCommentText = new TextHeap(Path.Combine(commentsDir, "race_comment.text"));

        // These are opened after the comment stores, but they are built on Dir and are not
        // affected by screenshot redirection.
        UmaRating = new StructStore<UmaRatingRecord>(Dir, "uma_rating", r => r.RaceCodeS + r.UmaCodeS,
            new StructIndex<UmaRatingRecord>(ByUma, r => r.UmaCodeS)) { ReadOnly = readOnly };
        RaceUmaRi = new StructStore<RaceUmaRiRecord>(Dir, "race_uma_ri", r => r.RaceCodeS + r.UmaCodeS,
            new StructIndex<RaceUmaRiRecord>(ByUma, r => r.UmaCodeS)) { ReadOnly = readOnly };
        // FI and LI reuse the RI record type and key. Their file names come from
        // RiKinds.StoreName, while RI uses the literal race_uma_ri. RiStore(kind) returns
        // RaceUmaRi for any kind other than Fi or Li.
        RaceUmaFi = new StructStore<RaceUmaRiRecord>(Dir, RiKinds.StoreName(RiKind.Fi), r => r.RaceCodeS + r.UmaCodeS,
            new StructIndex<RaceUmaRiRecord>(ByUma, r => r.UmaCodeS)) { ReadOnly = readOnly };
        RaceUmaLi = new StructStore<RaceUmaRiRecord>(Dir, RiKinds.StoreName(RiKind.Li), r => r.RaceCodeS + r.UmaCodeS,
            new StructIndex<RaceUmaRiRecord>(ByUma, r => r.UmaCodeS)) { ReadOnly = readOnly };
        // Keyed by race code alone, so there is one row per race.
        RaceLevel = new StructStore<RaceLevelRecord>(Dir, "race_level", r => r.RaceCodeS) { ReadOnly = readOnly };

    }

    /// <summary>RI/FI/LI から store を引く。それ以外は RI 扱い</summary>
    public StructStore<RaceUmaRiRecord> RiStore(RiKind kind) => kind switch
    {
        RiKind.Fi => RaceUmaFi,
        RiKind.Li => RaceUmaLi,
        _ => RaceUmaRi,
    };

    /// <summary>繁殖の種別（父・母父）に応じて SireAnalytics / BmsAnalytics を返す</summary>
    public StructStore<HanshokuAnalyticsRecord> HanshokuAnalytics(HanshokuKind kind) => kind == HanshokuKind.Sire ? SireAnalytics : BmsAnalytics;

    /// <summary>
    /// Every StructStore property is disposed exactly once here. A store added to the constructor
    /// needs a matching Dispose call in this method.
    /// </summary>
    public void Dispose()
    {
        // Calls run one after another in plain statements. The order is grouped by kind of store
        // and is not tied to construction order.
        RaceUmaDerived.Dispose(); KishuAnalytics.Dispose(); KishuRecentAnalytics.Dispose();
        ChokyoshiAnalytics.Dispose(); ChokyoshiKishuAnalytics.Dispose(); ChokyoshiDerivedAnalytics.Dispose();
        SireAnalytics.Dispose(); BmsAnalytics.Dispose();
        CourseAnalytics.Dispose(); KishuKyakushitsuAnalytics.Dispose(); RaceUmaLap.Dispose();
        UmaRating.Dispose(); RaceUmaRi.Dispose(); RaceUmaFi.Dispose(); RaceUmaLi.Dispose(); RaceLevel.Dispose();
        GraphPagerank.Dispose();
        // The comment and mark stores are released alongside the analytics ones, whichever folder
        // they were opened in.
        RaceUmaComment.Dispose(); RaceUmaMark.Dispose(); RaceComment.Dispose();
        // The three daily training stores are disposed last.
        HanroDailyStats.Dispose(); HanroOikiriDailyStats.Dispose(); WoodDailyStats.Dispose();
    }
}
