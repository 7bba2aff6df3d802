/*
 * Opens and reuses the MDI child windows of the main form and holds a few helpers those windows
 * call back into. Most Show methods follow one path: they reject empty input, search MdiChildren
 * for an open form of the same type with a matching key (race code, horse, person code, date and
 * place, metric or kind), activate that form and return. Otherwise they pass ShowChild a factory
 * lambda and a window title. The search windows, the rider and trainer day lists, backtest and
 * model training skip that search and open a new window on every call. The prediction breakdown
 * closes its match and opens a new one.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Dto;
using JvMlKeiba.Jv;
using JvMlKeiba.Ml;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

public partial class FormMain : Form
{
    /// <summary>
    /// Only one race list is kept open: any open FormRaceList is brought forward instead of
    /// creating a second one.
    /// </summary>
    private void ShowRaceList()
    {
        if (MdiChildren.OfType<FormRaceList>().FirstOrDefault() is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormRaceList(this), "レース一覧");
    }

    /// <summary>
    /// Routes a race to the right window. Only JRA races get the entry table, where tab picks the
    /// page to show. Other races go to the results window for local and overseas races.
    /// </summary>
    public void ShowEntries(RaceCode race, string? tab = null)
    {
        // Races whose place is not JRA have no entry table here, so they are handed to
        // ShowChihouKaigaiRace and this method stops.
        if (!race.Place.IsJra)
        {
            ShowChihouKaigaiRace(race);
            return;
        }
        // An open entry table is reused only when its RaceCode.Value equals that of the requested
        // race; another race gets its own window.
        if (MdiChildren.OfType<FormEntries>().FirstOrDefault(f => f.RaceCode.Value == race.Value) is { } exists)
        {
            exists.Activate();
            // A null tab keeps whatever page the open form already shows; a named tab is switched
            // to even though the form was reused.
            if (tab != null) exists.SelectTab(tab);
            return;
        }
        // For a new form the tab goes through the constructor instead of SelectTab.
        ShowChild(() => new FormEntries(this, race, tab), "出馬表");
    }

    /// <summary>地方・海外の出走馬・払戻一覧の子フォームを開く。</summary>
    private void ShowChihouKaigaiRace(RaceCode race)
    {
        if (MdiChildren.OfType<FormChihouKaigaiRace>().FirstOrDefault(f => f.RaceCode.Value == race.Value) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormChihouKaigaiRace(this, race), "レース結果");
    }

    /// <summary>繁殖登録番号から繁殖馬の子フォームを開く（同じ番号のフォームがあれば前面に出す）。</summary>
    public void ShowHanshoku(string hanshokuNum, string name = "")
    {
        // Blank input, and a number made only of '0' characters (Trim('0') leaves an empty
        // string), opens nothing.
        if (string.IsNullOrWhiteSpace(hanshokuNum) || hanshokuNum.Trim('0') == "") return;
        if (MdiChildren.OfType<FormHanshoku>().FirstOrDefault(f => f.Code == hanshokuNum) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormHanshoku(this, hanshokuNum, name), "種牡馬");
    }

    /// <summary>位置取り指数の子フォームを開く（同じレースのフォームがあれば前面に出す）。</summary>
    public void ShowCornerPosition(Denma denma)
    {
        // The null-conditional covers both a null denma and one without Race, so this window also
        // needs the race itself, not just the entry list.
        if (denma?.Race == null) return;
        if (MdiChildren.OfType<FormCornerPosition>().FirstOrDefault(f => f.RaceCode.Value == denma.RaceCode.Value) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormCornerPosition(this, denma), "位置取り");
    }

    /// <summary>コースの子フォームを開く（同じレースのフォームがあれば前面に出す）。</summary>
    public void ShowCourse(Denma denma)
    {
        if (denma == null) return;
        if (MdiChildren.OfType<FormCourse>().FirstOrDefault(f => f.RaceCode.Value == denma.RaceCode.Value) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormCourse(this, denma), "コース");
    }

    /// <summary>勝負服の子フォームを開く（同じレースのフォームがあれば前面に出す）。</summary>
    public void ShowShoubufuku(Denma denma)
    {
        if (denma == null) return;
        if (MdiChildren.OfType<FormShoubufuku>().FirstOrDefault(f => f.RaceCode.Value == denma.RaceCode.Value) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormShoubufuku(this, denma), "勝負服");
    }

    /// <summary>
    /// True while this form marks itself busy or while the client reports Busy; a null client
    /// counts as not busy.
    /// </summary>
    public bool IsJvBusy => _busy || (_client?.Busy ?? false);

    /// <summary>
    /// Each read of this property builds a new cache object over the cache/fuku folder under
    /// DataRoot. Nothing is kept between calls except what is on disk.
    /// </summary>
    private FukuImageCache FukuCache => new(Path.Combine(_config.DataRoot, "cache", "fuku"));

    /// <summary>勝負服画像をディスク上のキャッシュから探す。無ければ null。</summary>
    public byte[]? FindFukuImage(string pattern) => FukuCache.Find(pattern);

    /// <summary>勝負服画像を取得してキャッシュに保存する（通信を伴う）。取れなければ null。</summary>
    public byte[]? FetchFukuImage(string pattern)
    {
        // The client returns the image bytes, or null, and reports through definite whether the
        // answer can be stored.
        var data = Client.FetchFukuImage(pattern, out var definite);
        // Only a definite answer is written to the disk cache. Otherwise the cache is left as it
        // was, and the data is still returned to the caller.
        if (definite) FukuCache.Save(pattern, data);
        return data;
    }

    /// <summary>次走詳細の子フォームを開く（同じ馬のフォームがあれば前面に出す）。</summary>
    public void ShowNextRace(Denma denma)
    {
        if (denma == null) return;
        if (MdiChildren.OfType<FormNextRace>().FirstOrDefault(f => f.RaceCode.Value == denma.RaceCode.Value) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormNextRace(this, denma), "次走成績");
    }

    /// <summary>対戦成績の子フォームを開く（同じレースのフォームがあれば前面に出す）。</summary>
    public void ShowTaisen(Denma denma)
    {
        if (denma == null) return;
        if (MdiChildren.OfType<FormTaisen>().FirstOrDefault(f => f.RaceCode.Value == denma.RaceCode.Value) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormTaisen(this, denma), "対戦成績");
    }

    /// <summary>予測の内訳の子フォームを開く（同じレースのフォームがあれば閉じて開き直す）。</summary>
    public void ShowPredictionBreakdown(Denma denma, Domain.Entities.RaceUma? uma)
    {
        if (denma == null) return;
        // The breakdown needs the model file, so a missing model sets a status message instead of
        // opening a window.
        if (!Services.PredictionBreakdown.IsAvailable)
        {
            SetStatus("予測モデル（models/models.json）がありません");
            return;
        }
        // At least one horse must carry Features. A race with no features was never predicted, and
        // the window would have nothing to break down.
        if (!denma.RaceUmaList.Any(e => e.Features != null))
        {
            SetStatus("このレースは予測していません（特徴量がありません）");
            return;
        }
        // Unlike most windows here, a matching breakdown is closed rather than activated, so the
        // new form is built with the uma passed in this call. The matches are copied into a list
        // first, so the closing runs over a fixed set.
        foreach (var exists in MdiChildren.OfType<FormPredictionBreakdown>().Where(f => f.RaceCode.Value == denma.RaceCode.Value).ToList())
            exists.Close();
        ShowChild(() => new FormPredictionBreakdown(this, denma, uma), "予測の内訳");
    }

    public void ShowKaisaiAnalysis(string raceDate, string placeCode, bool dirt)
    {
        // The match key is raceDate and placeCode only; dirt is not compared. An open analysis for
        // the same day and place is brought forward even when it was opened with the other value
        // of dirt.
        if (MdiChildren.OfType<FormKaisaiAnalysis>().FirstOrDefault(f => f.RaceDate == raceDate && f.PlaceCode == placeCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormKaisaiAnalysis(this, raceDate, placeCode, dirt), "開催分析");
    }

    public void ShowRaceResultList(string raceDate, string placeCode)
    {
        // One results list per meeting, keyed by the date and place strings as given.
        if (MdiChildren.OfType<FormRaceResultList>().FirstOrDefault(f => f.RaceDate == raceDate && f.PlaceCode == placeCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormRaceResultList(this, raceDate, placeCode), "レース成績一覧");
    }

    /// <summary>レース馬検索の子フォームを開く（条件つきならその条件で最初から検索する）。</summary>
    public void ShowRaceUmaSearch(Domain.RaceUmaSearchCondition? condition = null)
        => ShowChild(() => new FormRaceUmaSearch(this, condition), "レース馬検索");

    /// <summary>集計（対象レースの勝ち上がった先）の子フォームを開く。既定の対象はレース検索の条件。</summary>
    public void ShowRaceUmaSummary(Domain.RaceUmaSearchCondition condition)
        => ShowChild(() => new FormRaceUmaSummary(this, condition), "戦歴の集計");

    /// <summary>
    /// With no condition the search window opens empty. There is no reuse check, so each click adds
    /// another search window.
    /// </summary>
    private void MenuRaceUmaSearch_Click(object? sender, EventArgs e) => ShowRaceUmaSearch();

    /// <summary>レース検索の子フォームを開く（条件つきならその条件で最初から検索する）。</summary>
    public void ShowRaceSearch(Domain.RaceSearchCondition? condition = null)
        => ShowChild(() => new FormRaceSearch(this, condition), "レース検索");

    /// <summary>
    /// Same as the horse-in-race search: a new empty race search window on each click.
    /// </summary>
    private void MenuRaceSearch_Click(object? sender, EventArgs e) => ShowRaceSearch();

    /// <summary>馬検索の子フォームを開く（条件つきならその条件で最初から検索する）。</summary>
    public void ShowUmaSearch(Domain.UmaSearchCondition? condition = null)
        => ShowChild(() => new FormUmaSearch(this, condition), "馬検索");

    /// <summary>
    /// Opens a fresh horse search window every time.
    /// </summary>
    private void MenuUmaSearch_Click(object? sender, EventArgs e) => ShowUmaSearch();

    /// <summary>
    /// The three analysis menus share ShowPercentileAnalysis and differ only in the metric, which
    /// is also what tells their windows apart.
    /// </summary>
    private void MenuPageRankAnalysis_Click(object? sender, EventArgs e)
        => ShowPercentileAnalysis(PercentileMetric.PageRank);

    private void MenuRatingAnalysis_Click(object? sender, EventArgs e)
        => ShowPercentileAnalysis(PercentileMetric.Rating);

    private void MenuRiAnalysis_Click(object? sender, EventArgs e)
        => ShowPercentileAnalysis(PercentileMetric.Ri);

    /// <summary>
    /// Single-instance window: a second click only activates the open one.
    /// </summary>
    private void MenuClassStay_Click(object? sender, EventArgs e)
    {
        if (MdiChildren.OfType<FormClassStay>().FirstOrDefault() is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormClassStay(this), "勝ち上がりの戦数");
    }

    /// <summary>
    /// Backtest windows are not reused; each click opens another once the model file is present.
    /// </summary>
    private void MenuBacktest_Click(object? sender, EventArgs e)
    {
        // The status text names models/models.json as the file whose absence blocks this window.
        if (!Services.Backtest.IsAvailable) { SetStatus("予測モデル（models/models.json）がありません"); return; }
        ShowChild(() => new FormBacktest(this), "予測の集計");
    }

    /// <summary>特徴量の自動選択の子フォームを開く（実行中なら前面に出す）。</summary>
    public void ShowFeatureSelection(Func<FormFeatureSelection> create)
    {
        // The caller supplies the factory, so this method decides only whether to create the
        // window. If one is already open, the factory is never called.
        if (MdiChildren.OfType<FormFeatureSelection>().FirstOrDefault() is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(create, "特徴量の自動選択");
    }

    /// <summary>
    /// Training needs no model file and is not deduplicated, so each click opens another training
    /// window.
    /// </summary>
    private void MenuModelTraining_Click(object? sender, EventArgs e)
        => ShowChild(() => new FormModelTraining(this), "モデルの学習");

    private void MenuShapDependence_Click(object? sender, EventArgs e)
    {
        // Same model check as the other model-based windows; without it the window is not created.
        if (!Services.ShapDependence.IsAvailable) { SetStatus("予測モデル（models/models.json）がありません"); return; }
        ShowChild(() => new FormShapDependence(this), "SHAP の依存プロット");
    }

    private void MenuDecisionTree_Click(object? sender, EventArgs e)
    {
        if (!Services.DecisionTree.IsAvailable) { SetStatus("予測モデル（models/models.json）がありません"); return; }
        ShowChild(() => new FormDecisionTree(this), "決定木の可視化");
    }

    /// <summary>
    /// The reuse check comes before the model check, so an open dictionary is still brought forward
    /// even if the model file has since gone.
    /// </summary>
    private void MenuFeatureDictionary_Click(object? sender, EventArgs e)
    {
        if (MdiChildren.OfType<FormFeatureDictionary>().FirstOrDefault() is { } exists)
        {
            exists.Activate();
            return;
        }
        if (!Services.FeatureDictionary.IsAvailable)
        {
            SetStatus("予測モデル（models/models.json）がありません");
            return;
        }
        ShowChild(() => new FormFeatureDictionary(this), "特徴量辞書");
    }

    private void ShowPercentileAnalysis(PercentileMetric metric)
    {
        // One window per PercentileMetric. The title is taken from PercentileMetricText, so each
        // metric's window has its own caption.
        if (MdiChildren.OfType<FormPercentileAnalysis>().FirstOrDefault(f => f.Metric == metric) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormPercentileAnalysis(this, metric), PercentileMetricText.Title(metric));
    }

    public void ShowKishuList(string? raceDate = null)
    {
        // No reuse check: each call opens a new rider list. The default date is worked out inside
        // the factory lambda, so LatestJraRaceDate runs only when ShowChild calls that factory.
        ShowChild(() => new FormKishuList(this, raceDate ?? LatestJraRaceDate()), "本日の騎手");
    }

    public void ShowChokyoshiList(string? raceDate = null)
    {
        // Same pattern as the rider list, for trainers.
        ShowChild(() => new FormChokyoshiList(this, raceDate ?? LatestJraRaceDate()), "本日の調教師");
    }

    public void ShowSeisekiMasterList(Domain.Entities.CheckKind kind)
    {
        // One window per CheckKind. The caption is 騎手一覧 for Kishu and 調教師一覧 for any other kind.
        if (MdiChildren.OfType<FormSeisekiMasterList>().FirstOrDefault(f => f.Kind == kind) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormSeisekiMasterList(this, kind), kind == Domain.Entities.CheckKind.Kishu ? "騎手一覧" : "調教師一覧");
    }

    public void ShowShokinMasterList(bool isBanushi)
    {
        // The flag chooses between the owner list and the breeder list. It serves both as the
        // reuse key and as the caption choice, so at most one of each is open.
        if (MdiChildren.OfType<FormShokinMasterList>().FirstOrDefault(f => f.IsBanushi == isBanushi) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormShokinMasterList(this, isBanushi), isBanushi ? "馬主一覧" : "生産者一覧");
    }

    private void MenuKishuList_Click(object? sender, EventArgs e) => ShowKishuList();

    private void MenuChokyoshiList_Click(object? sender, EventArgs e) => ShowChokyoshiList();

    /// <summary>
    /// 騎手・調教師の成績一覧の既定の日付。前日以前の直近の開催日、なければ今日以降の開催日、どちらもなければ今日。
    /// </summary>
    private string LatestJraRaceDate()
    {
        // Both dates use the Date8 form that GetNeighborRaceDate takes, built from the local
        // clock.
        var today = Domain.Date8.ToDate8(DateTime.Today);
        var yesterday = Domain.Date8.ToDate8(DateTime.Today.AddDays(-1));
        // Looks backward from yesterday first, so today's meeting is not picked while a past
        // meeting exists. Failing that it looks forward from today, and if neither search finds a
        // JRA date it falls back to today's string. The ! operators assume _services was set
        // before any menu can call this.
        return _services!.Race.GetNeighborRaceDate(yesterday, forward: false, jraOnly: true, skipEntryListOnly: true)
            ?? _services!.Race.GetNeighborRaceDate(today, forward: true, jraOnly: true, skipEntryListOnly: true)
            ?? today;
    }

    /// <summary>馬詳細の子フォームを開く。同じ馬（同じレースを指す場合は同じレース）のフォームがあれば前面に出す。</summary>
    public void ShowUma(string? umaCode, RaceCode? raceCode = null)
    {
        if (string.IsNullOrWhiteSpace(umaCode)) return;
        // Matching is left to FormUma.Shows, which is given both the horse code and the optional
        // race code.
        if (MdiChildren.OfType<FormUma>().FirstOrDefault(f => f.Shows(umaCode, raceCode)) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormUma(this, umaCode, raceCode), "馬詳細");
    }

    /// <summary>騎手情報の子フォームを開く（同じ騎手のフォームがあれば前面に出す）。</summary>
    public void ShowKishu(string? kishuCode)
    {
        if (string.IsNullOrWhiteSpace(kishuCode)) return;
        if (MdiChildren.OfType<FormKishu>().FirstOrDefault(f => f.Code == kishuCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormKishu(this, kishuCode), "騎手");
    }

    /// <summary>騎手の詳細分析の子フォームを開く（同じ騎手のフォームがあれば前面に出す）。</summary>
    public void ShowKishuAnalysis(string? kishuCode)
    {
        if (string.IsNullOrWhiteSpace(kishuCode)) return;
        if (MdiChildren.OfType<FormKishuAnalysis>().FirstOrDefault(f => f.KishuCode == kishuCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormKishuAnalysis(this, kishuCode), "騎手の詳細分析");
    }

    /// <summary>調教師情報の子フォームを開く（同じ調教師のフォームがあれば前面に出す）。</summary>
    public void ShowChokyoshi(string? chokyoshiCode)
    {
        if (string.IsNullOrWhiteSpace(chokyoshiCode)) return;
        if (MdiChildren.OfType<FormChokyoshi>().FirstOrDefault(f => f.Code == chokyoshiCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormChokyoshi(this, chokyoshiCode), "調教師");
    }

    /// <summary>調教師の詳細分析の子フォームを開く（同じ調教師のフォームがあれば前面に出す）。</summary>
    public void ShowChokyoshiAnalysis(string? chokyoshiCode)
    {
        if (string.IsNullOrWhiteSpace(chokyoshiCode)) return;
        if (MdiChildren.OfType<FormChokyoshiAnalysis>().FirstOrDefault(f => f.ChokyoshiCode == chokyoshiCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormChokyoshiAnalysis(this, chokyoshiCode), "調教師の詳細分析");
    }

    /// <summary>調教一覧の子フォームを開く。既定の調教日は直近の調教日。</summary>
    public void ShowChokyoList(string? chokyoDate = null)
    {
        // With no date given, the latest training date is looked up relative to today's Date8
        // string. That lookup sits inside the factory, and each call opens a new list window.
        ShowChild(() => new FormChokyoList(this, chokyoDate ?? Services.ChokyoList.GetLatestChokyoDate(Domain.Date8.ToDate8(DateTime.Today))), "調教一覧");
    }

    /// <summary>調教傾向の子フォームを開く（同じ調教師のフォームがあれば前面に出す）。</summary>
    public void ShowChokyoTrend(string? chokyoshiCode)
    {
        if (string.IsNullOrWhiteSpace(chokyoshiCode)) return;
        if (MdiChildren.OfType<FormChokyoTrend>().FirstOrDefault(f => f.ChokyoshiCode == chokyoshiCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormChokyoTrend(this, chokyoshiCode), "調教傾向");
    }

    /// <summary>馬主の情報の子フォームを開く（同じ馬主のフォームがあれば前面に出す）。</summary>
    public void ShowBanushi(string? banushiCode)
    {
        if (string.IsNullOrWhiteSpace(banushiCode)) return;
        if (MdiChildren.OfType<FormBanushi>().FirstOrDefault(f => f.Code == banushiCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormBanushi(this, banushiCode), "馬主");
    }

    /// <summary>生産者の情報の子フォームを開く（同じ生産者のフォームがあれば前面に出す）。</summary>
    public void ShowBreeder(string? breederCode)
    {
        if (string.IsNullOrWhiteSpace(breederCode)) return;
        if (MdiChildren.OfType<FormBreeder>().FirstOrDefault(f => f.Code == breederCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormBreeder(this, breederCode), "生産者");
    }

    /// <summary>調教師の調教（管理馬）一覧の子フォームを開く（同じ調教師のフォームがあれば前面に出す）。</summary>
    public void ShowChokyoshiChokyoList(string? chokyoshiCode)
    {
        if (string.IsNullOrWhiteSpace(chokyoshiCode)) return;
        if (MdiChildren.OfType<FormChokyoshiChokyoList>().FirstOrDefault(f => f.ChokyoshiCode == chokyoshiCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormChokyoshiChokyoList(this, chokyoshiCode), "調教師の調教一覧");
    }

    /// <summary>調教のグラフの子フォームを開く（同じ馬のフォームがあれば前面に出す）。</summary>
    public void ShowChokyoGraph(string? umaCode)
    {
        if (string.IsNullOrWhiteSpace(umaCode)) return;
        if (MdiChildren.OfType<FormChokyoGraph>().FirstOrDefault(f => f.UmaCode == umaCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormChokyoGraph(this, umaCode), "調教のグラフ");
    }

    /// <summary>調教（調教内容一覧）の子フォームを開く（同じ馬のフォームがあれば前面に出す）。</summary>
    public void ShowUmaChokyo(string? umaCode)
    {
        if (string.IsNullOrWhiteSpace(umaCode)) return;
        if (MdiChildren.OfType<FormUmaChokyo>().FirstOrDefault(f => f.UmaCode == umaCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormUmaChokyo(this, umaCode), "調教");
    }

    /// <summary>血統表の子フォームを開く（同じ馬のフォームがあれば前面に出す）。</summary>
    public void ShowKettoTable(string? umaCode)
    {
        if (string.IsNullOrWhiteSpace(umaCode)) return;
        if (MdiChildren.OfType<FormKettoTable>().FirstOrDefault(f => f.UmaCode == umaCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        // The cast picks the constructor overload that takes a Denma and passes null, so this
        // window is tied to the horse and not to a race.
        ShowChild(() => new FormKettoTable(this, umaCode, (Denma?)null), "血統表");
    }

    /// <summary>馬の詳細分析の子フォームを開く（同じ馬のフォームがあれば前面に出す）。</summary>
    public void ShowUmaAnalysis(string? umaCode)
    {
        if (string.IsNullOrWhiteSpace(umaCode)) return;
        if (MdiChildren.OfType<FormUmaAnalysis>().FirstOrDefault(f => f.UmaCode == umaCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormUmaAnalysis(this, umaCode), "馬の詳細分析");
    }

    /// <summary>指数グラフの子フォームを開く（同じ馬のフォームがあれば前面に出す）。</summary>
    public void ShowIndexGraph(string? umaCode)
    {
        if (string.IsNullOrWhiteSpace(umaCode)) return;
        if (MdiChildren.OfType<FormIndexGraph>().FirstOrDefault(f => f.UmaCode == umaCode) is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormIndexGraph(this, umaCode), "指数グラフ");
    }

    /// <summary>繁殖登録番号から血統表の子フォームを開く。その繁殖馬の出走馬が分かれば通常の血統表、分からなければ血統情報から組んだ血統表。</summary>
    public void ShowHanshokuKettoTable(string? hanshokuNum)
    {
        if (string.IsNullOrWhiteSpace(hanshokuNum)) return;
        // If a horse that ran can be found for this breeding number, the ordinary horse pedigree
        // is shown through ShowKettoTable(string). That method does its own reuse check by
        // UmaCode.
        if (_services!.Ketto.FindRacedUmaCode(hanshokuNum) is { } umaCode)
        {
            ShowKettoTable(umaCode);
            return;
        }
        // Only pedigrees built from a breeding number carry a matching HanshokuNum, so this check
        // reuses those windows.
        if (MdiChildren.OfType<FormKettoTable>().FirstOrDefault(f => f.HanshokuNum == hanshokuNum) is { } exists)
        {
            exists.Activate();
            return;
        }
        // The OfHanshoku factory builds the table from pedigree records alone, for breeding horses
        // with no raced horse found.
        ShowChild(() => FormKettoTable.OfHanshoku(this, hanshokuNum), "血統表");
    }

    /// <summary>レースの血統表の子フォームを開く（同じレースのフォームがあれば前面に出す）。</summary>
    public void ShowKettoTable(Denma denma)
    {
        // An empty entry list is rejected, because the first horse is needed to open the form.
        if (denma == null || denma.RaceUmaList.Count == 0) return;
        // The ?. on RaceCode lets pedigree windows that have no race code be skipped while
        // searching, instead of throwing.
        if (MdiChildren.OfType<FormKettoTable>().FirstOrDefault(f => f.RaceCode?.Value == denma.RaceCode.Value) is { } exists)
        {
            exists.Activate();
            return;
        }
        // The race's first listed horse is the one shown when the form opens; the Denma is passed
        // along for the rest of the field.
        ShowChild(() => new FormKettoTable(this, denma.RaceUmaList[0].UmaCode, denma), "血統表");
    }

    /// <summary>
    /// Single-instance window: a second click activates the data volume window that is already
    /// open.
    /// </summary>
    private void MenuDataVolume_Click(object? sender, EventArgs e)
    {
        if (MdiChildren.OfType<FormDataVolume>().FirstOrDefault() is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormDataVolume(this), "データ量");
    }

    /// <summary>
    /// Single-instance window for the line colours, reused the same way as the data volume window.
    /// </summary>
    private void MenuKeitoColors_Click(object? sender, EventArgs e)
    {
        if (MdiChildren.OfType<FormKeitoColors>().FirstOrDefault() is { } exists)
        {
            exists.Activate();
            return;
        }
        ShowChild(() => new FormKeitoColors(this), "系統の色");
    }
}
