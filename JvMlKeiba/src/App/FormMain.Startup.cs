/*
 * Handles the parent window's startup and data-folder lifecycle, plus the status, progress and
 * busy handling shared by every fetch and computation. OnLoad calls OpenAtStartup unless it has
 * already run. OpenAtStartup alternates OpenStore with the options dialog until both stores open,
 * then keeps the window at zero opacity. OnShown waits for the first Idle, then reveals the
 * window, closes the splash and posts the startup chores in a fixed order. SetBusy owns the
 * progress dialog held in _progress, and SetStatus, SetJvStatus and SetProgress copy each message
 * into whichever of _progress or _runProgress is open. RunJv wraps each JV-Link fetch with busy
 * state, error capture and status reporting.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Dto;
using JvMlKeiba.Jv;
using JvMlKeiba.Services;
using JvMlKeiba.Store;
using LightningDB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JvMlKeiba.App;

/// <summary>親ウィンドウ（MDI 親）。[データ] メニューから JV-Data を取得する。</summary>
public partial class FormMain : Form
{
    /// <summary>プラグインから、親ウィンドウ（MDI 親）の UI スレッドで処理を実行する。</summary>
    internal T RunForPlugin<T>(Func<AppServices, T> run)
    {
        // Off the UI thread, Invoke blocks until run finishes there. A disposed form becomes
        // InvalidOperationException, and a wrapped exception is rethrown as its inner exception
        // with the original stack kept.
        if (InvokeRequired)
        {
            try { return (T)Invoke(() => run(_services!)); }
            catch (ObjectDisposedException) { throw new InvalidOperationException("Jv ML Keiba を閉じているところです"); }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; } // Mono の Invoke は例外を包む（.NET Framework は中の例外のまま返す）
        }
        return run(_services!);
    }

    /// <summary>任意スレッドから状態バーへ 1 行書く（終了済みは無視）。プラグインの警告など。</summary>
    internal void SetStatusFromAnyThread(string text)
    {
        // Does nothing once the form is disposed. BeginInvoke posts without waiting, and an
        // InvalidOperationException from posting is swallowed so a late warning cannot fail the
        // caller.
        if (IsDisposed) { return; }
        if (!InvokeRequired) { SetStatus(text); return; }
        try { BeginInvoke(() => SetStatus(text)); }
        catch (InvalidOperationException) { }
    }

    /// <summary>予想の子ウィンドウを開く（同じレースの子が開いていればアクティブにする）。</summary>
    public void ShowYosou(Denma denma)
    {
        // A null denma, or one with no Race, opens nothing.
        if (denma?.Race == null) { return; }
        // Windows are matched on RaceCode.Value, so a second request for the same race reuses the
        // open window.
        var open = MdiChildren.OfType<FormYosou>().FirstOrDefault(f => f.RaceCode.Value == denma.RaceCode.Value);
        if (open != null) { open.Activate(); }
        else { ShowChild(() => new FormYosou(this, denma), "予想"); }
    }

    /// <summary>予想ロジック画面を開く（すでに開いていればアクティブにする）。</summary>
    public void ShowYosouLogic(string? name)
    {
        // At most one logic window is opened; when one exists, name is ignored and that window is
        // only activated.
        var open = MdiChildren.OfType<FormYosouLogic>().FirstOrDefault();
        if (open != null) { open.Activate(); }
        else { ShowChild(() => new FormYosouLogic(this, name), "予想ロジック"); }
    }

    public AppServices? Services => _services;
    public JvDataStore? Store => _store;

    /// <summary>表示したら、最初の描画が済むのを待って親を映す。</summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Idle fires once pending messages, including the first paint, have been handled;
        // RevealAfterFirstPaint detaches itself so it runs once.
        Application.Idle += RevealAfterFirstPaint;
    }

    /// <summary>最初に描いた直後に 1 回だけ呼ばれる。ここまで来たら親を映し、スプラッシュを消して、起動のときの作業を始める。</summary>
    private void RevealAfterFirstPaint(object? sender, EventArgs e)
    {
        Application.Idle -= RevealAfterFirstPaint;
        if (IsDisposed) { return; }
        // OpenAtStartup set Opacity to 0; restoring it shows a window that is already painted.
        Opacity = 1;
        SplashScreen.Close();
        TimingLog.Write("親の窓を表示");
        WriteStageReport();
        // 設定ファイルを読むときの警告を知らせる（スプラッシュが閉じた後に出す）。
        var configWarning = AppConfig.LoadWarning;
        // In screenshot mode the config warning is not shown, and the runner below replaces the
        // normal chores.
        if (configWarning != null && AppConfig.ScreenshotDir == null) { MessageBox.Show(this, configWarning, "設定ファイル", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        if (AppConfig.ScreenshotDir != null) { BeginInvoke(() => { BuildMissingIndexesIfAny(); new ScreenshotRunner(this, AppConfig.ScreenshotDir).Start(); }); }
        else if (_services != null)
        {
            // Posting with BeginInvoke lets this Idle handler return first, then the chores run in
            // order on the UI thread. Several return early while _busy is set or the form is
            // disposed, so index building and data fixes come before the statistics, update check
            // and setup prompt.
            BeginInvoke(() =>
            {
                BuildMissingIndexesIfAny();
                InstallStartupAddonsIfNeeded();
                ApplyDataFixesIfAny();
                BuildChokyoDailyStatsIfMissing();
                PreloadInBackground();
                CheckUpdateOnStartup();
                PromptSetupIfEmpty();
                TimingLog.Write("起動のときの作業が済んだ");
                WriteStageReport();
                WarmUpForEntriesLater();
                OpenRacesForTiming();
            });
        }
    }

    /// <summary>予測モデルの一覧を裏で読んでおく（読めなくても何もしない）。</summary>
    private void PreloadInBackground()
    {
        var prediction = _services!.Prediction;
        // Runs on the thread pool; IO, JSON, format and invalid-data failures while reading the
        // catalog are swallowed, so a missing or broken model leaves startup untouched.
        Task.Run(() =>
        {
            string.Compare("あ", "ア", CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);      // 照合の表を先に読み込ませる
            if (!prediction.IsAvailable) { return; }
            try
            {
                prediction.GetCatalog();
                TimingLog.Write("予測モデルを読み込んだ");
            }
            catch (Exception ex) when (ex is IOException or JsonException or FormatException or InvalidDataException) { }
        });
    }

    /// <summary>起動のときの作業が済んでから少しおいて（0.5 秒）、出馬表の下ごしらえ（<see cref="WarmUpForEntries"/>）をする。</summary>
    private void WarmUpForEntriesLater()
    {
        // A Forms timer ticks on the UI thread; it stops and disposes itself on the first tick, so
        // WarmUpForEntries runs exactly once.
        var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (s, e) => { timer.Stop(); timer.Dispose(); WarmUpForEntries(); };
        timer.Start();
    }

    /// <summary>出馬表が開くのに必要な下ごしらえ（調教の日ごとの統計と、開いているレース一覧の日の作業の状況）を済ませておく。取得・計算中は何もしない。</summary>
    private void WarmUpForEntries()
    {
        // Skipped while a fetch, computation or automatic odds fetch is running; nothing retries
        // it later.
        if (IsDisposed || _busy || _services == null || IsOddsAutoFetching) { return; }
        using (StageTimer.Measure("先読み: 調教の日ごとの統計")) { _services.Chokyo.PreloadDailyStats(); }
        var opened = MdiChildren.OfType<FormRaceList>().FirstOrDefault();
        // Only the first open race list is used, and its selected date is passed through
        // Date8.ToDate8.
        if (opened != null) { using (StageTimer.Measure("先読み: 作業の状況")) { _services.RaceDayWork.GetStatus(Date8.ToDate8(opened.SelectedDate)); } }
        TimingLog.Write("出馬表の先読みが済んだ");
        WriteStageReport();
    }

    /// <summary>画面資料用: バージョンアップに伴うデータの変換中の進捗画面を出す。</summary>
    internal void ShowUpgradeProgressForShot()
    {
        // Opens the same non-cancellable dialog the upgrade path uses, with a fixed sample
        // message; CloseProgressForShot removes it.
        SetBusy(true, UpgradeTitle, UpgradeCaption, cancellable: false);
        Progress("出走馬派生データを計算しています… 1000 / 4521 頭");
    }

    /// <summary>画面資料用: 進捗画面と作業の窓を閉じる。</summary>
    internal void CloseProgressForShot()
    {
        SetBusy(false, null);
        // ToList takes a snapshot, because closing forms while enumerating OpenForms would change
        // the collection.
        foreach (var form in Application.OpenForms.OfType<FormRunProgress>().ToList()) { form.CloseForShot(); }
    }

    /// <summary>画面資料用: セットアップの作業の窓を出す。<paramref name="finished"/> なら終わった後の姿にする。</summary>
    internal void ShowSetupProgressForShot(bool finished)
    {
        // Record kinds with DataSpec TOKU are left out before SetupSpecs builds the list. The
        // close callback is a no-op because nothing actually runs.
        var specs = JvImporter.SetupSpecs(RecordKinds.Accumulated.Where(k => k.DataSpec != "TOKU").ToList());
        var window = FormRunProgress.Open(this, FormRunProgress.RunKind.Setup, new DateTime(2020, 1, 1),
            specs.Select(spec => (spec, RecordKinds.SpecName(spec))).ToList(),
            _services!.RaceDayWork.RunAllSteps.Select(step => (step.Id, step.Name)).ToList(), () => { });
        // 途中の姿では最初の 3 種類だけ取得を始めたことにする
        foreach (var spec in finished ? specs : specs.Take(3)) { window.StartFetch(spec); }
        // Fixed sample file reads; the two Report calls then set the text line and a 16-of-21 bar.
        window.FileRead("HCVM2023099920231003140843.jvd", 41882);
        window.FileRead("WCVM2023090120231003140843.jvd", 12551);
        window.FileRead("HCVM2023109920231031162512.jvd", 44799);
        window.Report("読み込み中 16 / 21 ファイル（98350 件）");
        window.Report(16, 21);
        if (!finished) { return; }
        // Each step is first marked started (null) and then finished with a count, after which the
        // whole run is marked completed.
        foreach (var step in _services!.RaceDayWork.RunAllSteps) { window.ComputeStep(step.Id, null); window.ComputeStep(step.Id, "1234 件"); }
        window.Finish(FormRunProgress.Outcome.Completed);
    }

    /// <summary>画面資料用: 更新の作業の窓を出す。<paramref name="finished"/> なら中止した後の姿にする。</summary>
    internal void ShowUpdateProgressForShot(bool finished)
    {
        // An update run has no start date and no setup step list; every DataSpec is listed and
        // then marked started.
        var window = FormRunProgress.Open(this, FormRunProgress.RunKind.Update, null,
            JvMlKeiba.Store.RecordKinds.DataSpecs.Select(spec => (spec, JvMlKeiba.Store.RecordKinds.SpecName(spec))).ToList(), Array.Empty<(string, string)>(), () => { });
        foreach (var spec in JvMlKeiba.Store.RecordKinds.DataSpecs) { window.StartFetch(spec); }
        window.FetchResult("RACE: レース詳細 72 件 / 馬毎レース情報 1012 件 / 払戻 36 件\nSLOP: 坂路調教 2140 件\nWOOD: ウッドチップ調教 612 件");
        // 更新のなかで自動で動く作業
        var updateWork = new[] { ("20261114", WorkPhase.After), ("20261115", WorkPhase.Before) };
        foreach (var (date, phase) in updateWork) { window.AddCompute(UpdateWorkName(date, phase), _services!.RaceDayWork.StepsOf(phase).Select(step => (UpdateWorkKey(date, phase, step.Id), step.Name)).ToList()); }
        foreach (var (date, phase) in updateWork)
        {
            foreach (var step in _services!.RaceDayWork.StepsOf(phase))
            {
                var key = UpdateWorkKey(date, phase, step.Id);
                // The sample stops at the kishu step of the Before phase, leaving that row
                // running. With finished, the window is marked cancelled; return skips every later
                // step and day.
                if (phase == WorkPhase.Before && step.Id == "kishu")
                {
                    // 計算しているところで止める
                    window.ComputeStep(key, null);
                    window.Report("11/15(日) レース前の準備: 騎手統計を計算しています… 20261115");
                    if (finished) { window.Finish(FormRunProgress.Outcome.Cancelled); }
                    return;
                }
                // 件数を伴わない作業は行だけ
                if (step.Id is "hanro" or "rating") { window.ComputeStep(key, ""); continue; }
                window.ComputeStep(key, null);
                window.ComputeStep(key, "1234 件");
            }
        }
    }

    /// <summary>
    /// Builds missing store indexes behind a non-cancellable dialog. IO, LightningDB and
    /// invalid-operation failures become a warning box, and finally always clears busy so the menus
    /// come back. The 0 format prints the count as an integer.
    /// </summary>
    private void BuildMissingIndexesIfAny()
    {
        if (IsDisposed || _busy || _services == null || !_services.DataStore.HasMissingIndexes()) { return; }
        SetBusy(true, UpgradeTitle, UpgradeCaption, cancellable: false);
        try
        {
            var built = _services.DataStore.BuildMissingIndexes(Progress);
            SetStatus($"索引を作成しました（{built:0} 個）");
        }
        catch (Exception ex) when (ex is IOException or LightningException or InvalidOperationException)
        {
            MessageBox.Show(this, "索引を作成できませんでした。\n" + ex.Message, "索引の作成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    /// <summary>まだ当てていないデータの整備を当てる。黙って当てる整備はすぐに、そうでない整備は進捗画面を出して当てる。整備の結果はステータスバーに出す。</summary>
    private void ApplyDataFixesIfAny()
    {
        // Runs silent fixes first, then non-silent fixes behind a progress dialog.
        if (IsDisposed || _busy || _services == null) { return; }
        var fixes = _services.DataFix.SettleWithoutTarget();
        if (fixes.Count == 0) { return; }
        var messages = new List<string>();
        // Run stops at the first failing fix in its batch. Fixes already marked stay applied; the
        // rest stay pending for the next startup. A failure in the silent batch does not stop the
        // non-silent batch.
        void Run(IEnumerable<DataFix> fixes, Action<string>? progress)
        {
            try
            {
                foreach (var fix in fixes)
                {
                    var message = fix.Apply(progress);
                    _services.DataFix.MarkApplied(fix);                         // 1 件ごとに済ませるので、終わったところまでは成立している
                    if (!string.IsNullOrEmpty(message)) { messages.Add(message); }
                }
            }
            catch (Exception ex) when (ex is IOException or LightningException or InvalidOperationException)
            {
                messages.Add("データを更新できませんでした（次の起動でもう一度更新します）: " + ex.Message);
            }
        }
        Run(fixes.Where(f => f.Silent), _ => { });                              // 黙って当てる整備は進捗を出さない
        var noisy = fixes.Where(f => !f.Silent).ToList();
        if (noisy.Count > 0)
        {
            // The dialog appears only when at least one non-silent fix is pending.
            SetBusy(true, UpgradeTitle, UpgradeCaption, cancellable: false);
            try { Run(noisy, Progress); }
            finally { SetBusy(false, null); }
        }
        if (messages.Count == 0) { return; }
        // Messages from both batches are joined with StatusIndent into one status line.
        // RaiseComputedChanged fires only when some message exists, so fixes that succeed with an
        // empty message raise nothing.
        SetStatus(string.Join(StatusIndent, messages));
        RaiseComputedChanged();
    }

    /// <summary>調教の日ごとの統計がない版で入ったら、坂路とウッドチップ調教の統計を一度だけ計算する。</summary>
    private void BuildChokyoDailyStatsIfMissing()
    {
        if (IsDisposed || _busy) { return; }
        // Each statistic is computed only if missing. For example, with only wood missing the
        // result reads "(ウッド N 件)"; with both missing, hanro comes first, joined by "・".
        var wood = _services!.Chokyo.IsWoodDailyStatsMissing();
        var hanro = _services.Chokyo.IsHanroOikiriStatsMissing();
        if (!wood && !hanro) { return; }
        RunCompute("調教の日ごとの統計の計算", false, () =>
        {
            var parts = new List<string>();
            if (hanro) { parts.Add($"坂路 {_services.Chokyo.SaveHanroDailyStats(Progress, null, null):0} 件"); }
            if (wood) { parts.Add($"ウッド {_services.Chokyo.SaveWoodDailyStats(Progress, null, null):0} 件"); }
            return "調教の日ごとの統計を保存しました（" + string.Join("・", parts) + "）";
        }, UpgradeTitle, UpgradeCaption);
    }

    /// <summary>データが空のときはセットアップを促す（あとから [データ] メニューからでも開始できる）。</summary>
    private void PromptSetupIfEmpty()
    {
        // Asks only when the data volume is empty; Yes runs the same handler as the [Data] -
        // [Setup] menu item.
        if (IsDisposed || _busy || !_services!.DataVolume.IsEmpty()) { return; }
        if (MessageBox.Show(this, "データがまだありません。\n\nJRA-VAN からデータを取得するセットアップを開始しますか？\n（あとから [データ] - [セットアップ] でも開始できます）", "セットアップ", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            MenuSetup_Click(this, EventArgs.Empty);
        }
    }

    /// <summary>起動時にデータを開く（開けなければ設定画面）。起動できなければ <c>false</c>。</summary>
    internal bool OpenAtStartup()
    {
        // Setting the flag first keeps OnLoad from opening again when this ran before the form
        // loaded.
        _openedAtStartup = true;
        // ShowOptions returns DataRootChanged, so the loop ends with false when the dialog is
        // cancelled or confirmed without changing the data folder.
        while (!OpenStore(_config.DataRoot))
        {
            SplashScreen.Close();           // 設定画面をスプラッシュに重ねない
            if (!ShowOptions(true)) { return false; }        // 開けなかった → 設定を開き直す（キャンセルなら終了）
        }
        ShowRaceList();
        Opacity = 0;                // 親の窓は最初に描き終えるまで見せない（RevealAfterFirstPaint で映す）
        return true;
    }

    protected override void OnLoad(EventArgs e)
    {
        // Dark styling is attached before base.OnLoad raises the Load event.
        DarkMdiClient.Apply(this);
        DarkMdiChildFrame.AttachMenu(menuStrip);

        base.OnLoad(e);
        // If startup opening fails, the form closes before it is ever shown.
        if (!_openedAtStartup && !OpenAtStartup())
        {
            Close();
        }
    }

    /// <summary>データフォルダを開いて読み込む（JV-Data と計算データ）。成功で <c>true</c>。
    /// 開けないときや計算データの作り直しを選ばなかったときは、それまで開いたものを閉じて <c>false</c>。</summary>
    private bool OpenStore(string dir)
    {
        // The JV-Data store opens first. If the computed store is declined, the JV-Data store is
        // disposed so no environment stays open.
        JvDataStore? store = null;
        ComputedStore? computed;
        try
        {
            store = new JvDataStore(dir, false);
            computed = OpenComputedStore(dir);
            if (computed == null) { store.Dispose(); return false; }       // 作り直しを選ばなかったら開かない
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LightningException)
        {
            // The exception may come from either constructor, hence the null-conditional dispose.
            // _store, _computed and _services are replaced only after both stores open.
            store?.Dispose();
            SplashScreen.Close();           // メッセージをスプラッシュに重ねない
            MessageBox.Show(this, "データを開けませんでした。\n" + dir + "\n\n" + ex.Message, "データフォルダ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        _store = store;
        _computed = computed;
        // Services are rebuilt on every successful open, so every dependent below is wired to the
        // new instance.
        _services = AppServices.Create(_store, _computed, null);
        // 裏の作業は、この実行ファイルを別のプロセスとして起動して行う。
        _services.Backtest.WorkerProgram = Environment.ProcessPath;
        _services.YosouBacktest.WorkerProgram = Environment.ProcessPath;
        // 設定で並列数を指定していれば、それを使う。
        if (AppConfig.Instance.TrainingDataExportProcesses > 0) { _services.Backtest.Parallelism = AppConfig.Instance.TrainingDataExportProcesses; }
        Checks.Service = _services.Check;
        _services.Check.Changed += RepaintAllGrids;
        SetStatus(_services.DataStore.HasData
            ? "データフォルダ: " + dir
            : "データフォルダ: " + dir + "  セットアップしていません。[データ] - [セットアップ] から取得してください");
        return true;
    }

    /// <summary>計算データを開く。計算項目の構造が作ったときと変わっていたら、削除して開くかを聞いてから（同意したときだけ）削除して開く。削除を選ばなかったら <c>null</c>。</summary>
    private ComputedStore? OpenComputedStore(string dir)
    {
        // Each StructSizeChangedException asks again. Yes deletes that data and retries the
        // constructor, so a second changed structure prompts separately; any answer other than Yes
        // returns null.
        while (true)
        {
            try { return new ComputedStore(dir, false); }
            catch (StructSizeChangedException ex)
            {
                SplashScreen.Close();           // メッセージをスプラッシュに重ねない
                if (MessageBox.Show(this,
                    $"計算データ「{ex.Name}」の形式が変更されました（項目を追加したため）。\n" +
                    "このデータを削除して開きますか？\n\n削除すると、全期間のデータが無くなります。削除したあと、[データ] メニューから全期間（例: 2010/1/1 から今週末まで）を指定して再計算してください。" +
                    "直近1週間のみ計算すると、それより前のレースは空のままです。", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes
                ) { return null; }
                ex.Delete();
            }
        }
    }

    /// <summary>開き直し（データフォルダを切り替えたとき）。
    /// 新しいパスを開けないときは、設定を <c>previousSetting</c> に戻して元のパスで開き直す。</summary>
    private void ReopenStore(string previousDir, string? previousSetting)
    {
        // Child windows are closed, then both stores are disposed and nulled before anything is
        // reopened.
        foreach (Form f in MdiChildren) { f.Close(); }
        _store!.Dispose();
        _store = null;
        _computed!.Dispose();
        _computed = null;
        // On failure the previous setting is restored and saved, and the previous folder is
        // opened. If that also fails, the form closes.
        if (!OpenStore(_config.DataRoot))
        {
            _config.DataRootSetting = previousSetting;
            _config.Save();
            if (!OpenStore(previousDir))
            {
                Close();        // 元のデータフォルダも開けなければ終了
                return;
            }
            SetStatus("新しいデータフォルダを開けなかったため、元のデータフォルダを使用します: " + previousDir);
        }
        // The index and fix chores run again because the reopened folder may need them.
        BuildMissingIndexesIfAny();
        ApplyDataFixesIfAny();
        ShowRaceList();
    }

    /// <summary>開いている子ウィンドウのオッズ表を描き直す（チェックが変わったとき）。</summary>
    private void RepaintAllGrids()
    {
        // Walks every nested control of each child recursively, invalidating each OddsGrid
        // wherever it sits.
        foreach (Form f in MdiChildren)
        {
            void Repaint(Control c)
            {
                if (c is OddsGrid og) { og.Invalidate(); }
                foreach (Control child in c.Controls) { Repaint(child); }
            }
            Repaint(f);
        }
    }

    /// <summary>設定画面を開く。データフォルダを切り替えたら <c>true</c>。<paramref name="page"/> は最初に開く節。</summary>
    internal bool ShowOptions(bool allowDataRootChange, string? page = null)
    {
        // Each choice label gets its note after a full-width space when the note is not empty. The
        // choices and templates are null when no services exist yet.
        var generationChoices = _services?.ModelTraining.GetGenerations()
            .Select(g => (g.Name, g.Label + (g.Note != "" ? "　" + g.Note : ""))).ToList();
        using var form = new FormOptions(_config, allowDataRootChange, generationChoices, _services?.RaceComment.GetTemplates(), page);
        if (form.ShowDialog(this) != DialogResult.OK) { return false; }
        // These settings are applied on OK even when the data folder did not change; only
        // DataRootChanged decides the return value.
        _services?.Ipat.ReloadSettings();
        if (form.Templates != null) { _services?.RaceComment.SaveTemplates(form.Templates); }
        OptionsSaved?.Invoke();
        if (form.ModelGenerationChanged && _services != null)
        {
            _services.ModelLocation.Use(_config.ModelGeneration);
            // An empty generation name is shown as the bundled model.
            SetStatus("予測に使用する世代を " + (_config.ModelGeneration == "" ? "同梱" : _config.ModelGeneration) + " にしました");
        }
        return form.DataRootChanged;
    }

    /// <summary>JV-Link クライアントは初めて使うときに作る。</summary>
    private JvLinkClient Client => _client ??= new JvLinkClient(AppInfo.SoftwareId)
    {
        OnProgress = text => SetJvStatus(text),
        OnProgressCount = SetProgress,
        // 作業の窓が開いていれば、読んだファイルを知らせる
        OnFileRead = (file, records) => _runProgress?.FileRead(file, records),
    };

    public void SetStatus(string text) => SetStatus(text, null);

    /// <summary>状態バーの表示に加え、進捗画面を開いていればそこにも出す（長い文言は省略して表示されるため、詳細はツールチップで読める）。</summary>
    public void SetStatus(string text, string? detail)
    {
        // The tooltip falls back to the text itself. Refresh repaints at once, so the text appears
        // even while the UI thread is busy with long work.
        statusLabel.Text = text;
        statusLabel.ToolTipText = detail ?? text;
        statusStrip.Refresh();
        _progress?.Report(text);
        _runProgress?.Report(text);
    }

    /// <summary>JV-Link の取得の状態をステータスバーに出す（進捗画面を開いていればそこにも出す）。空文字なら隠す。</summary>
    public void SetJvStatus(string text, string? detail = null)
    {
        // Empty text hides the label; any other text is prefixed with StatusIndent.
        _statusJv.Text = text == "" ? "" : StatusIndent + text;
        _statusJv.ToolTipText = detail ?? text;
        _statusJv.Visible = text != "";
        statusStrip.Refresh();
        _progress?.Report(text);
        _runProgress?.Report(text);
    }

    /// <summary>進捗の表示。総数が 0（未計測）のあいだは流れる表示、決まったら <c>完了／総数</c> のバー。</summary>
    private void SetProgress(int done, int total)
    {
        // Example: done 30 with total 0 gives the marquee. Done 120 with total 100 sets Maximum to
        // 100 first, then clamps Value to 100, so Value never leaves the range.
        _progress?.Report(done, total);
        _runProgress?.Report(done, total);
        if (total <= 0)
        {
            statusProgress.Style = ProgressBarStyle.Marquee;            // 未計測（総数の分からない区間）
            return;
        }
        statusProgress.Style = ProgressBarStyle.Continuous;
        statusProgress.Maximum = total;
        statusProgress.Value = Math.Clamp(done, 0, total);
    }

    /// <summary>busy: 取得・計算中は [データ] メニューを止める。<paramref name="title"/> があれば進捗画面を出す。<paramref name="cancellable"/>: 進捗画面から中止できるか。</summary>
    private void SetBusy(bool busy, string? title = null, string? caption = null, bool cancellable = true)
    {
        // Every [Data] item except Cancel is disabled while busy; Cancel is enabled only while
        // busy.
        _busy = busy;
        foreach (ToolStripItem item in menuData.DropDownItems)
        {
            if (!ReferenceEquals(item, menuCancel)) { item.Enabled = !busy; }
        }
        menuCancel.Enabled = busy;                  // 動いている間だけ [処理を中止]
        // The dialog opens only when a title is given and neither progress window is open.
        // CancelJv is passed as the cancel action only when cancellable.
        if (busy && title != null && _progress == null && _runProgress == null)
        {
            _progress = FormProgress.Open(this, title, caption ?? title + "…", cancellable ? CancelJv : null);
        }
        // Only the dialog owned here is closed; the run window in _runProgress is left alone.
        if (!busy && _progress is { } progress)
        {
            _progress = null;
            progress.Close();
            progress.Dispose();
        }
        // 進捗画面か作業の窓を開いているあいだは、状態バーの進捗は隠す（バーはその窓にある）。
        statusProgress.Visible = busy && _progress == null && _runProgress == null;
        if (busy) { SetProgress(0, 0); }            // 流れる表示
        UseWaitCursor = false;
        // Memory is compacted on every return to idle.
        if (!busy) { CompactMemory(); }             // 取得・計算で確保した大きなメモリを返す
    }

    /// <summary>大きなオブジェクトのヒープを詰めて、解放したメモリを返す。</summary>
    private static void CompactMemory()
    {
        // CompactOnce applies to the next blocking full collection, which is forced immediately
        // after with compaction.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    /// <summary>busy 中なら案内して false。</summary>
    private bool EnsureJvFree()
    {
        // The client's own Busy is checked too; a client that was never created counts as free.
        if (_busy || (_client?.Busy == true))
        {
            MessageBox.Show(this, "取得・計算が終わるまでお待ちください。", "取得・計算中", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        return true;
    }

    /// <summary>JV-Link で取得する（取得中はメニューを止め、<paramref name="quiet"/> でなければ進捗画面を出す）。取得できて中止もされなかったら <c>true</c>。</summary>
    private bool RunJv(string title, Func<JvImporter, string> action, bool quiet = false, bool promptWork = true)
    {
        if (!EnsureJvFree()) { return false; }
        // With quiet, the title is null so no dialog appears, but the menus are still disabled.
        SetBusy(true, quiet ? null : title, "JRA-VAN からデータを取得しています（" + title + "）");
        SetJvStatus(title + "を開始しています…");
        string result;
        var failed = false;
        try
        {
            // Stage names update the dialog caption, and each started spec is reported to the run
            // window if one is open.
            var importer = new JvImporter(Client, _store!)
            {
                OnStage = stage => _progress?.SetCaption($"JRA-VAN からデータを取得しています（{title}: {stage}）"),
                OnSpec = spec => _runProgress?.StartFetch(spec),
            };
            result = action(importer);
        }
        catch (JvLinkException ex)
        {
            result = $"{title}できませんでした（JV-Link のエラー {ex.Code}）。\n{ex.Message}";
            failed = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or COMException or LightningException)
        {
            result = title + "できませんでした。\n" + ex.Message;
            failed = true;
        }
        finally
        {
            SetBusy(false);
        }
        _runProgress?.FetchResult(result);
        // Both CRLF and bare LF are replaced with StatusIndent so the tooltip detail fits on one
        // line.
        var detail = title + ": " + result.Replace(Environment.NewLine, StatusIndent).Replace("\n", StatusIndent);
        SetJvStatus(failed ? FetchStatusText.Failed(title, result) : FetchStatusText.Result(title, DateTime.Now, result), detail);
        if (failed) { MessageBox.Show(this, result, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        // PromptNeededWork runs only after a successful fetch that is neither quiet nor has
        // promptWork turned off.
        if (!quiet && !failed && promptWork) { PromptNeededWork(); }
        // A fetch that succeeded still returns false if a cancel was requested, so callers stop
        // any follow-up work.
        return !failed && !_cancelRequested;
    }

    /// <summary>1 レースの速報を取得する。</summary>
    public void FetchSokuhouRace(RaceCode raceCode) => RunJv("速報取得", im => im.FetchSokuhouRace(raceCode.Value), quiet: true);

    /// <summary>その日の速報（開催の情報）を取得する。</summary>
    public void FetchRaceDayInfo(DateTime day) => RunJv("速報取得", im => im.FetchRaceDayInfo(day));

    /// <summary>その日のオッズを取得する。</summary>
    public void FetchOddsDay(DateTime day) => RunJv("オッズ取得", im => im.FetchOddsDay(day), quiet: true);

    /// <summary>処理を中止する（[データ] - [処理を中止] と同じ）。</summary>
    public void CancelJv()
    {
        // Passes this window as sender so the cancel path matches the menu item.
        MenuCancel_Click(this, EventArgs.Empty);
    }

    /// <summary>
    /// The setup prompt and the menu item both start setup through this handler.
    /// </summary>
    private void MenuSetup_Click(object? sender, EventArgs e) => ShowSetup();
}
