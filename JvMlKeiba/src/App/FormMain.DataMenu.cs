/*
 * Runs the data menu of the main window: JV-Link fetches (setup, update, refetch, race-day news),
 * analysis computations over a chosen date range, the index rebuild, options, and opening
 * single-instance child windows. Two fields are shared by all runs. `_cancelRequested` is cleared
 * when a run starts, set by the cancel menu, and read by each computation through a `() =>
 * _cancelRequested` callback. `_runProgress` holds the progress window only while a setup or
 * update is running, and is cleared in `finally`. Setup fetches first and then runs every step
 * over the stored race dates. Update fetches, then runs only the work still needed, then offers a
 * backfill. Range computations go through `RunRangeCompute` and then `RunCompute`, which owns the
 * busy display, error handling and status text.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Jv;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// メインフォーム（MDI）。WinForms 版 FormMain。
///
/// JV-Link の操作（セットアップ・差分取得・再取得）と、レース一覧の表示はここから行う。
/// </summary>
public partial class FormMain : Form
{
    // --- JV-Link の操作 ---

    /// <summary>
    /// セットアップ。WinForms 版の「セットアップ」はこの関数（差分取得ではない）。
    /// </summary>
    internal void ShowSetup()
    {
        // Leaves before the dialog opens when `EnsureJvFree` returns false, so nothing is started.
        if (!EnsureJvFree()) return;
        using FormSetup dlg = new(_services.DataStore.GetState(), Client.ReadVersion());
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        DateTime setupFrom = dlg.FromDate;
        // Each spec and each step is paired with its display name, so the progress window can list
        // both the fetch rows and the compute rows before anything runs.
        var specs = JvImporter.SetupSpecs(dlg.SelectedKinds)
            .Select(spec => (spec, name: RecordKinds.SpecName(spec))).ToList();
        var steps = _services.RaceDayWork.RunAllSteps
            .Select(step => (id: step.Id, name: step.Name)).ToList();
        // Cleared before the window opens, so a cancel left over from an earlier run cannot mark
        // this run as cancelled; `CancelJv` is what the window calls when the user cancels.
        _cancelRequested = false;
        _runProgress = FormRunProgress.Open(
            this, FormRunProgress.RunKind.Setup, setupFrom, specs, steps, CancelJv);
        // Starts as Failed, so an exception that escapes the `try` still closes out the window as
        // failed in `finally`.
        var outcome = FormRunProgress.Outcome.Failed;
        try
        {
            // `RunJv` returns false both on failure and on cancel; `_cancelRequested` is what
            // tells the two apart.
            if (!RunJv("セットアップ", im => im.Setup(dlg.SelectedKinds, dlg.FromDate)))
            {
                outcome = _cancelRequested
                    ? FormRunProgress.Outcome.Cancelled
                    : FormRunProgress.Outcome.Failed;
                return;
            }

            // セットアップのあと、データベースにあるレースの日付がわかったので、レース一覧の作業を
            // 一通りまわす。セットアップのために日付を選び直す手間をかけない。
            (string from8, string to8)? range = _services.RaceDayWork.FindRaceDateRange();
            // When no race date range is found, the work pass is skipped and the setup still
            // counts as completed.
            if (range is not null)
            {
                // Both values are 8-digit date strings, so an ordinal comparison follows date
                // order, and the later of the two becomes the start. If the setup start sorts
                // after the first stored race date, the work begins at the setup start; otherwise
                // it begins at the first race date.
                string from = string.CompareOrdinal(Date8.ToDate8(setupFrom), range.Value.from8) > 0
                    ? Date8.ToDate8(setupFrom)
                    : range.Value.from8;
                // Runs every step from that start to the last stored race date; a false result is
                // reported as cancelled or failed, just like the fetch.
                if (!RunAllWork(from, range.Value.to8))
                {
                    outcome = _cancelRequested
                        ? FormRunProgress.Outcome.Cancelled
                        : FormRunProgress.Outcome.Failed;
                    return;
                }
            }
            outcome = FormRunProgress.Outcome.Completed;
        }
        finally
        {
            // The field is cleared before `Finish` so it no longer points at a finished window;
            // for setup the window is finished but left open.
            FormRunProgress progress = _runProgress;
            _runProgress = null;
            progress.Finish(outcome);
        }
    }

    /// <summary>差分取得。</summary>
    private void MenuUpdate_Click(object sender, EventArgs e) => RunUpdate();

    private void RunUpdate()
    {
        if (!EnsureJvFree()) return;
        // 差分取得は、データがあるときは最初のレースの日付から、ないときは 6 年前の 1 月 1 日から取得する。
        // 計算の手順は取得のあとに決まるので、あとから足す。
        _cancelRequested = false;
        // For update, the start date is null and the compute list is empty; compute rows are added
        // later by `RunNeededWorkAfterUpdate`, once the fetched data shows which work is needed.
        _runProgress = FormRunProgress.Open(
            this,
            FormRunProgress.RunKind.Update,
            null,
            RecordKinds.DataSpecs.Select(spec => (spec, name: RecordKinds.SpecName(spec))),
            [],
            CancelJv);
        // The outcome defaults to Failed for the same reason as in setup; the message is replaced
        // by the work step and extended by the backfill step.
        var outcome = FormRunProgress.Outcome.Failed;
        string message = "差分取得が完了しました";
        try
        {
            // The update starts from the first stored race date, or, when the store has none, from
            // the string made of the current year minus 6 followed by "0101".
            if (!RunJv("差分取得", im => im.Update(
                    _services.RaceDayWork.FindRaceDateRange()?.From
                    ?? $"{DateTime.Today.Year - 6}0101")))
            {
                outcome = _cancelRequested
                    ? FormRunProgress.Outcome.Cancelled
                    : FormRunProgress.Outcome.Failed;
                return;
            }
            (outcome, message) = RunNeededWorkAfterUpdate();
            if (outcome != FormRunProgress.Outcome.Completed) return;

            // まだ取得していない記録があれば、取得するかを確かめる。
            if (_services.DataStore.FindPendingBackfill() is { } pending)
            {
                (FormRunProgress.Outcome outcome, string message)? result =
                    RunBackfillIfAccepted(pending.Kind, pending.Oldest);
                // A null result means the user declined; the outcome and message from the update
                // stay as they are.
                if (result is { } backfill)
                {
                    outcome = backfill.outcome;
                    message += "・" + backfill.message;
                }
            }
        }
        finally
        {
            FormRunProgress progress = _runProgress;
            _runProgress = null;
            // Only a completed run closes the window and writes the message to the status bar; a
            // cancelled or failed run leaves the window open so its state can still be read.
            if (outcome == FormRunProgress.Outcome.Completed)
            {
                // 完了したときは進捗の画面を閉じ、結果を状態欄に出す。
                // 中止・失敗のときは、進捗の画面をそのまま残す。
                progress.Finish(outcome);
                progress.Close();
                SetStatus(message);
            }
            else
            {
                progress.Finish(outcome);
            }
        }
    }

    /// <summary>
    /// 差分取得のあと、必要な作業があれば続けてまとめて実行する。
    /// 設定で作業の前に確認するようにしているときは先に尋ね、断られたら作業はせずに完了とする。
    /// 必要な作業がないときは、そのまま完了。
    /// </summary>
    private (FormRunProgress.Outcome outcome, string message) RunNeededWorkAfterUpdate()
    {
        List<DayWorkStatus> needed;
        try
        {
            // Returns the date and phase entries whose work has not been done yet; an empty list
            // means nothing is left to run.
            needed = _services.RaceDayWork.FindNeeded();
        }
        catch (Exception ex) when (ex is IOException or LightningDB.LightningException)
        {
            // When the store cannot be read, it is treated as having no needed work, so the update
            // itself still reports success.
            needed = []; // DB を開けない状態での取得では、作業の判定を飛ばす。
        }
        if (needed.Count == 0)
            return (FormRunProgress.Outcome.Completed, "差分取得が完了しました（必要な作業はありませんでした）");

        // Declining still counts as Completed, so the caller goes on to the backfill check and the
        // window closes normally.
        if (AppConfig.Instance.AskBeforeWorkAfterFetch && !AskNeededWork(needed))
            return (FormRunProgress.Outcome.Completed, "差分取得が完了しました（作業は [データ] - [作業の状況] で実行できます）");

        // 日付・フェーズごとの手順を、進捗の画面に計算として並べる。
        FormRunProgress progress = _runProgress;
        // One compute row per date and phase pair, with one entry per step. Each key is built by
        // `UpdateWorkKey` in the form "date:phase:stepId", and the callback below builds the same
        // key so its result lands on the matching entry.
        foreach ((string date, WorkPhase phase) in _services.RaceDayWork.NeededPhases(needed))
            progress.AddCompute(UpdateWorkName(date, phase),
                _services.RaceDayWork.StepsOf(phase)
                    .Select(step => (UpdateWorkKey(date, phase, step.Id), step.Name)));
        // `RunNeeded` reports each finished step with its date, phase and step, and that result is
        // written to the progress entry with the same key.
        bool ok = RunWork("必要な作業をまとめて実行", (p, c) =>
            _services.RaceDayWork.RunNeeded(needed, p, c,
                (date, phase, step, result) =>
                    progress.ComputeStep(UpdateWorkKey(date, phase, step.Id), result)));
        // Cancel and failure are told apart by `_cancelRequested`, as for the fetch. The success
        // message names every processed date and phase, joined with "・"; this is why
        // `NeededPhases` is evaluated a second time.
        return (ok ? FormRunProgress.Outcome.Completed
            : _cancelRequested ? FormRunProgress.Outcome.Cancelled
            : FormRunProgress.Outcome.Failed,
            "差分取得と作業が完了しました（"
            + string.Join("・", _services.RaceDayWork.NeededPhases(needed)
                .Select(((string date, WorkPhase phase) p) => UpdateWorkName(p.date, p.phase)))
            + "）");
    }

    /// <summary>
    /// 取得していない記録を取り込むかを利用者に尋ねて、受け入れられたら取得する。断られたときは
    /// <c>null</c>（状態欄の文面に足す文面を出さない）。
    /// </summary>
    private (FormRunProgress.Outcome outcome, string message)? RunBackfillIfAccepted(
        RecordKind kind, DateTime from)
    {
        // The time estimate covers the span from the oldest missing record to today.
        DateTime to = DateTime.Today;
        string message = $"{kind.Name}がまだ取得されていません。{from.Year}年以降の分を取得しますか？\n\n"
            + $"取得には{DataStoreService.FormatMinutes(DataStoreService.EstimateBackfillMinutes(from, to))}かかります。";
        string note =
            "「いいえ」を選択した場合は、次の差分取得のあとにもう一度確認します。\n\n"
            + "JV-Link がスタートキット（CD/DVD-ROM）の有無を確認した場合は、"
            + "「スタートキット(CD/DVD-ROM)を持っていない」を選択して OK をクリックしてください。";
        // The question is owned by the progress window so that it appears above it. Any answer
        // other than Yes returns null, and the user is asked again after the next update.
        if (MessageBox.Show(_runProgress, message + note,
                $"{kind.Name}の取得", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return null;
        // 記録を取り込む 1 区間として画面に並べる。
        _runProgress.AddFetch("追加の取得", kind.Id,
            $"{kind.Name}（{from.Year}年〜）");
        // On failure the message is empty; it never reaches the status bar, because the caller
        // only writes the status when the outcome is Completed.
        if (!RunJv($"{kind.Name}の取得", im => im.Backfill(kind, from)))
            return (_cancelRequested
                ? FormRunProgress.Outcome.Cancelled
                : FormRunProgress.Outcome.Failed, "");
        return (FormRunProgress.Outcome.Completed, $"{kind.Name}を取得しました");
    }

    /// <summary>進捗の画面で、差分取得のあとの作業の手順を見分けるキー。</summary>
    private static string UpdateWorkKey(string date, WorkPhase phase, string stepId) =>
        $"{date}:{phase}:{stepId}";

    /// <summary>差分取得のあとの作業の、日付とフェーズを並べた名前。</summary>
    private static string UpdateWorkName(string date, WorkPhase phase) =>
        RaceDayWorkService.DisplayDate(date) + " " + RaceDayWorkService.PhaseName(phase);

    /// <summary>再取得。設定の画面で記録の種類と開始日を選び直せる。</summary>
    private void MenuRefetch_Click(object sender, EventArgs e) => ShowRefetch();

    internal void ShowRefetch()
    {
        // The same dialog as setup is used, but opened in refetch mode.
        if (!EnsureJvFree()) return;
        using FormSetup dlg = new(_services.DataStore.GetState(), Client.ReadVersion(), refetchMode: true);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // No progress window is opened here, unlike setup and update; the two flag arguments are
        // passed straight through to `RunJv`.
        RunJv("再取得", im => im.Refetch(dlg.SelectedKinds, dlg.FromDate), false, true);
    }

    /// <summary>
    /// 速報データを取得する。既定は開いているレース一覧の開催日（なければ今日）。
    /// </summary>
    private void MenuRaceDay_Click(object sender, EventArgs e)
    {
        // The date comes from the active window when it is a race list, otherwise from the first
        // open race list, and otherwise it is today.
        DateTime day = ActiveMdiChild is FormRaceList
            ? ((FormRaceList)ActiveMdiChild).SelectedDate
            : MdiChildren.OfType<FormRaceList>().FirstOrDefault()?.SelectedDate ?? DateTime.Today;
        RunJv("速報取得", im => im.FetchSokuhou(day), false, true);
    }

    /// <summary>実行中の取得・計算を中止する。</summary>
    private void MenuCancel_Click(object sender, EventArgs e)
    {
        // Sets the flag that running computations poll, and also marks the JV-Link client, if one
        // exists, so a fetch in progress can stop too.
        _cancelRequested = true;
        if (_client is not null) _client.Cancelled = true;
        // 中止していることを状態欄に文面で出す。ダイアログは出さない。
        SetStatus("中止しています…");
    }

    // --- 分析の計算 ---

    /// <summary>出走馬派生データの計算。保存範囲は日付で選ぶ。</summary>
    private void MenuRaceUmaDerived_Click(object sender, EventArgs e)
    {
        // Every range computation follows the same pattern: call the service's
        // `SaveByRaceDateRange` with `Progress` and the cancel callback, record the range, and
        // return the status text.
        RunRangeCompute("出走馬派生データの計算",
            "指定した期間の出走について、休み明け・前走比較・通算成績などを計算して保存します。"
            + "開始日の2年前からの出走をもとに集計します。"
            + "計算済みのものは上書きします。",
            (from, to) =>
            {
                RaceUmaDerivedSaveResult r = _services.RaceUmaDerived.SaveByRaceDateRange(
                    from, to, Progress, () => _cancelRequested);
                // The range is recorded only when the run was not cancelled, so a partly saved
                // range is never recorded as done.
                if (!r.Cancelled) Recorded("derived", from, to);
                return $"{r.UmaCount:0} 頭 / {r.SavedCount:0} 件の出走馬派生データを保存しました"
                    + CancelledNote(r.Cancelled);
            });
    }

    /// <summary>騎手統計（Kishu）の計算。保存範囲は日付で選ぶ。</summary>
    private void MenuKishuAnalytics_Click(object sender, EventArgs e)
    {
        RunRangeCompute("騎手統計の計算",
            "指定した期間の開催日ごとに、その日に乗る騎手の前日までの1年の成績"
            + "（全体・トラック・競馬場・条件・枠番別）と直近30日・60日の成績を計算して保存します。"
            + "計算済みのものは上書きします。",
            (from, to) =>
            {
                KishuAnalyticsSaveResult r = _services.KishuAnalytics.SaveByRaceDateRange(
                    from, to, Progress, () => _cancelRequested);
                if (!r.Cancelled) Recorded("kishu", from, to);
                return $"{r.DateCount:0} 日 / {r.SavedCount:0} 件の騎手統計を保存しました" + CancelledNote(r.Cancelled);
            });
    }

    /// <summary>調教師統計（Chokyoshi）の計算。保存範囲は日付で選ぶ。出走馬派生データを使うので、先に計算しておく。</summary>
    private void MenuChokyoshiAnalytics_Click(object sender, EventArgs e)
    {
        RunRangeCompute("調教師統計の計算",
            "指定した期間の開催日ごとに、その日に管理馬が出走する調教師の前日までの1年の成績"
            + "（全体・トラック・競馬場・条件別）、調教師×騎手の成績、ローテーション・乗り替わりなど"
            + "出走馬派生データ別の成績を計算して保存します。"
            + "出走馬派生データを先に計算しておいてください。計算済みのものは上書きします。",
            (from, to) =>
            {
                ChokyoshiAnalyticsSaveResult r = _services.ChokyoshiAnalytics.SaveByRaceDateRange(
                    from, to, Progress, () => _cancelRequested);
                if (!r.Cancelled) Recorded("chokyoshi", from, to);
                return $"{r.DateCount:0} 日 / {r.SavedCount:0} 件の調教師統計を保存しました" + CancelledNote(r.Cancelled);
            });
    }

    /// <summary>開始日・終了日の入力画面を作る（既定は最後の開催日）。</summary>
    private FormDateRange NewDateRange(string title, string note) =>
        new(title, note, _services.Race.GetNeighborRaceDate("99999999", false, true));

    /// <summary>
    /// 計算する期間を尋ねてから、中止できる計算として実行する。
    /// </summary>
    private void RunRangeCompute(string title, string note, Func<string, string, string> compute)
    {
        if (!EnsureJvFree()) return;
        using FormDateRange dlg = NewDateRange(title, note);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The lambda reads the dialog's 8-digit dates, so it must run while the dialog is still
        // alive, which the `using` guarantees here.
        RunCompute(title, cancellable: true, () => compute(dlg.FromDate8, dlg.ToDate8));
    }

    /// <param name="title">
    /// ビジー表示・失敗時メッセージのタイトル。
    /// 「〜の計算」で終わるものはそこから「の計算」を取った語を、失敗のメッセージの頭にも使う。
    /// </param>
    /// <param name="dialogTitle">ビジー表示のタイトルだけを差し替える（指定がなければ <paramref name="title"/>）。</param>
    /// <param name="caption">作業中の画面へ、やっていることを書く 1 行。</param>
    /// <param name="cancellable">計算の中止を受け付ける。</param>
    private void RunCompute(string title, bool cancellable, Func<string> compute,
        string dialogTitle = null, string caption = null)
    {
        // The busy display is shown before the cancel flag is cleared. The computation runs
        // synchronously on the UI thread, and only `Progress` lets messages through.
        SetBusy(true, dialogTitle ?? title, caption, cancellable);
        _cancelRequested = false;
        string message;
        bool failed = false;
        try
        {
            message = compute();
        }
        catch (Exception ex) when (ex is IOException or LightningDB.LightningException
                                      or InvalidOperationException)
        {
            // 保存先のファイルを開けないなどで計算が失敗したときは、計算の処理だけを止めて
            // 利用者に知らせる。
            failed = true;
            // Removes the last three characters "の計算" from the title. For example, "騎手統計の計算"
            // becomes "騎手統計", which gives "騎手統計を計算できませんでした。" followed by the exception message.
            string target = title.EndsWith("の計算", StringComparison.Ordinal)
                ? title[..^3]
                : title;
            message = $"{target}を計算できませんでした。{Environment.NewLine}{ex.Message}";
        }
        finally
        {
            // Runs before the status is written, so the busy display is cleared whether the
            // computation succeeded or failed.
            SetBusy(false);
        }
        // The status bar shows a single line, so line breaks are replaced with `StatusIndent`. On
        // failure, the dialog still shows the original multi-line text.
        SetStatus(message.Replace(Environment.NewLine, StatusIndent));
        if (failed)
            MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>中止して終わったときだけ、状態欄の文面に足す添えを返す。</summary>
    private static string CancelledNote(bool cancelled) => cancelled ? "（途中で中止しました）" : "";

    /// <summary>
    /// 分析の計算の進み具合を状態欄へ出す。処理はメッセージループをブロックして走るので、表示
    /// だけを強制描画する。
    /// </summary>
    private void Progress(string message)
    {
        // Reports progress through the same status bar that `RunCompute` later overwrites with the
        // final message.
        SetStatus(message);
        // `DoEvents` handles the queued window messages, so this is also where a click on the
        // cancel menu is processed and `_cancelRequested` gets set.
        Application.DoEvents();
    }

    /// <summary>父・母父の統計の計算。保存範囲は日付で選ぶ。</summary>
    private void MenuHanshokuAnalytics_Click(object sender, EventArgs e)
    {
        RunRangeCompute("父・母父の統計の計算",
            "指定した期間の開催日ごとに、その日に走る馬の父・母父の、前日までの3年の産駒成績"
            + "（全体・トラック・競馬場・条件別）を計算して保存します。"
            + "計算済みのものは上書きします。",
            (from, to) =>
            {
                HanshokuAnalyticsSaveResult r = _services.HanshokuAnalytics.SaveByRaceDateRange(
                    from, to, Progress, () => _cancelRequested);
                if (!r.Cancelled) Recorded("hanshoku", from, to);
                return $"{r.DateCount:0} 日 / 父 {r.SireCount:0} 件・母父 {r.BmsCount:0} 件の統計を保存しました"
                    + CancelledNote(r.Cancelled);
            });
    }

    /// <summary>推定ラップの計算。保存範囲は日付で選ぶ。</summary>
    private void MenuRaceUmaLap_Click(object sender, EventArgs e)
    {
        RunRangeCompute("推定ラップの計算",
            "指定した期間のレースごとに、先頭のラップ・各馬の走破タイム・上り3F・コーナー通過順"
            + "から各馬の区間ラップを推定して保存します。計算済みのものは上書きします。",
            (from, to) =>
            {
                RaceUmaLapSaveResult r = _services.RaceUmaLap.SaveByRaceDateRange(
                    from, to, Progress, () => _cancelRequested);
                if (!r.Cancelled) Recorded("lap", from, to);
                return $"{r.RaceCount:0} レース / {r.UmaCount:0} 頭の推定ラップを保存しました"
                    + CancelledNote(r.Cancelled);
            });
    }

    /// <summary>
    /// 調教の日ごとの統計の計算（坂路・ウッド）。期間は尋ねない。
    /// </summary>
    private void MenuHanroDailyStats_Click(object sender, EventArgs e)
    {
        if (!EnsureJvFree()) return;
        // 計算する期間をこちらから尋ねず、中止も受け付けない。
        RunCompute("調教の日ごとの統計の計算", false, () =>
        {
            // Hill-track (hanro) stats are saved before wood-track stats, and both report through
            // the same status line.
            int han = _services.Chokyo.SaveHanroDailyStats(Progress);
            int wood = _services.Chokyo.SaveWoodDailyStats(Progress);
            // This run has no date range, so empty strings are recorded as its range.
            Recorded("hanro", "", "");
            return $"調教の日ごとの統計を保存しました（坂路 {han:0} 件・ウッド {wood:0} 件）";
        });
    }

    /// <summary>PageRank の計算（芝・ダート）。保存範囲は日付で選ぶ。</summary>
    private void MenuGraphPagerank_Click(object sender, EventArgs e)
    {
        RunRangeCompute("PageRank の計算",
            "指定した期間の開催日ごとに、その日より前 730 日の芝・ダートそれぞれの対戦"
            + "（後着の馬 → 先着の馬）からグラフを作成し、出走馬の PageRank を計算して保存します。"
            + "計算済みのものは上書きします。",
            (from, to) =>
            {
                GraphPagerankSaveResult r = _services.GraphPagerank.SaveByRaceDateRange(
                    from, to, Progress, () => _cancelRequested);
                if (!r.Cancelled) Recorded("pagerank", from, to);
                return $"{r.DateCount:0} 日 / {r.UmaCount:0} 頭の PageRank を保存しました"
                    + CancelledNote(r.Cancelled);
            });
    }

    /// <summary>RI・FI・LI とレースレベルの計算。レースの日付の順に計算する値なので、日付の順に計算して足していく。</summary>
    private void MenuRi_Click(object sender, EventArgs e)
    {
        // RI・FI・LI の表が 1 つも無いときは、計算できないのでその旨を知らせる。
        List<RiKind> kinds = RiKinds.All.Where(k => _services.RiOf(k).GetTable() is not null).ToList();
        // Only the kinds whose table loads are computed; when there are none, the user is told
        // before any date dialog is shown.
        if (kinds.Count == 0)
        {
            MessageBox.Show(this, "RI・FI・LI の表がありません。アプリを再インストールしてください。",
                "RI・FI・LI の計算", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        RunRangeCompute("RI・FI・LI の計算",
            "指定した期間の中央のレースを日付の順に、走破タイム・残り 600m までの時計・上がり3F から"
            + " RI・FI・LI と各馬の力を計算して保存します。"
            + "開始日より前に計算した各馬の力の続きから計算するので、日付の順に（前の開催日を先に）計算してください。"
            + "計算済みのものは上書きします。",
            (from, to) =>
            {
                // One status line is collected per kind and joined with line breaks at the end;
                // `RunCompute` turns those breaks into `StatusIndent`.
                List<string> lines = [];
                foreach (RiKind kind in kinds)
                {
                    RiSaveResult r = _services.RiOf(kind).SaveByRaceDateRange(
                        from, to, Progress, () => _cancelRequested);
                    if (!r.Cancelled) Recorded(RiKinds.Key(kind), from, to);
                    lines.Add($"{RiKinds.Name(kind)}: {r.RaceCount:0} レース / {r.UmaCount:0} 頭を保存しました"
                        + CancelledNote(r.Cancelled));
                    // A cancel stops the remaining kinds, and the flag check below also skips the
                    // race level.
                    if (r.Cancelled) break;
                }
                // Race level runs after every kind has been computed, only if nothing was
                // cancelled and its own table exists.
                if (!_cancelRequested && _services.RaceLevel.GetTable() is not null)
                {
                    RaceLevelSaveResult race = _services.RaceLevel.SaveByRaceDateRange(
                        from, to, Progress, () => _cancelRequested);
                    if (!race.Cancelled) Recorded("race_level", from, to);
                    lines.Add($"レースレベル: {race.RaceCount:0} レースを保存しました"
                        + CancelledNote(race.Cancelled));
                }
                return string.Join(Environment.NewLine, lines);
            });
    }

    /// <summary>レーティング（TrueSkill）の計算。レースの日付の順に計算する値なので、計算ずみのレーティングの続きから計算して足していく。</summary>
    private void MenuUmaRating_Click(object sender, EventArgs e)
    {
        // The start date in the note comes from `Date8.TryParse`, formatted as year/month/day.
        RunRangeCompute("レーティングの計算",
            "指定した期間の中央のレースを順に、着順から各馬のレーティング（TrueSkill）を更新して保存します。"
            + "開始日より前に計算したものがあれば、その続きから計算します。"
            + "レーティングは積み上げなので、"
            + $"初めてのときは {Date8.TryParse("20000101"):yyyy/M/d} から計算してください（それより前のレースは使用しません）。"
            + "以後は週ごとに、その週のみを計算してください（何週もまとめて計算すると、週ごとに計算したときと値の最後の桁が変化します）。"
            + "計算済みのものは上書きします。",
            (from, to) =>
            {
                UmaRatingSaveResult r = _services.UmaRating.SaveByRaceDateRange(
                    from, to, Progress, () => _cancelRequested);
                if (!r.Cancelled) Recorded("rating", from, to);
                // Also reports how many horses carried over a rating computed before the start
                // date.
                return $"{r.RaceCount:0} レース / {r.UmaCount:0} 頭のレーティングを保存しました"
                    + $"（開始日より前から継続した馬 {r.RestoredUmaCount:0} 頭）"
                    + CancelledNote(r.Cancelled);
            });
    }

    /// <summary>騎手の脚質統計（KishuKyakushitsu）の計算。保存範囲は日付で選ぶ。開催日ごとに、その日に乗る騎手の脚質を使う。</summary>
    private void MenuKishuKyakushitsuAnalytics_Click(object sender, EventArgs e)
    {
        RunRangeCompute("騎手の脚質統計の計算",
            "指定した期間の開催日ごとに、その日に乗る騎手の、前日までの1年の脚質"
            + "（逃げ・先行・差し・追込の割合と3角・4角の平均通過順）を計算して保存します。"
            + "計算済みのものは上書きします。",
            (from, to) =>
            {
                KishuKyakushitsuAnalyticsSaveResult r = _services.KishuKyakushitsuAnalytics.SaveByRaceDateRange(
                    from, to, Progress, () => _cancelRequested);
                if (!r.Cancelled) Recorded("kishu_kyakushitsu", from, to);
                return $"{r.DateCount:0} 日 / {r.KishuCount:0} 件の騎手の脚質統計を保存しました"
                    + CancelledNote(r.Cancelled);
            });
    }

    /// <summary>コース別統計（Course）の計算。保存範囲は日付で選ぶ。</summary>
    private void MenuCourseAnalytics_Click(object sender, EventArgs e)
    {
        RunRangeCompute("コース別統計の計算",
            "指定した期間の開催日ごとに、その日のコース（競馬場・トラック・距離）の、前日までの3年"
            + "の成績（馬番・脚質・枠番＋脚質・4角の位置別）を計算して保存します。"
            + "計算済みのものは上書きします。",
            (from, to) =>
            {
                CourseAnalyticsSaveResult r = _services.CourseAnalytics.SaveByRaceDateRange(
                    from, to, Progress, () => _cancelRequested);
                if (!r.Cancelled) Recorded("course", from, to);
                return $"{r.DateCount:0} 日 / {r.CourseCount:0} コースの統計を保存しました"
                    + CancelledNote(r.Cancelled);
            });
    }

    /// <summary>索引の再作成。索引を .dat ファイルから作り直す。</summary>
    private void MenuRebuild_Click(object sender, EventArgs e)
    {
        if (!EnsureJvFree()) return;
        // The rebuild only runs after the user confirms with OK.
        if (MessageBox.Show(this, "索引を .dat ファイルから再作成しますか？",
                "索引の再作成", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        // The rebuild cannot be cancelled, so the busy display is opened without a cancel option.
        SetBusy(true, "索引の再作成", null, false);
        try
        {
            // Reports progress through `Progress`, so the status bar updates and window messages
            // are handled while the index is rebuilt.
            _services.DataStore.RebuildIndex(Progress);
            SetStatus("索引を再作成しました");
        }
        catch (Exception ex) when (ex is IOException or LightningDB.LightningException
                                      or InvalidOperationException)
        {
            // 保存先のファイルを開き直せないなどで失敗したときは、知らせるだけにする。
            MessageBox.Show(this, "索引を再作成できませんでした。\n" + ex.Message,
                "索引の再作成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs on success and on failure alike, so the busy display never stays up after the
            // rebuild.
            SetBusy(false);
        }
    }

    // --- オプション ---

    private void MenuOptions_Click(object sender, EventArgs e) => OpenOptions(null);

    /// <param name="page">
    /// 開く分類名（枝分かれしているときは全体に当たる文字列。例：「データベース / 調教」）。
    /// </param>
    public void OpenOptions(string page)
    {
        // 保存するフォルダの設定は、オプションを開く前に読んでおく。
        string rootBefore = _config.DataRoot;
        // Both the resolved data folder and the raw setting are read before the options open, so
        // that `ReopenStore` can compare them with the new values.
        string rootSettingBefore = _config.DataRootSetting;
        // The demo option is allowed only when no computation is busy and the JV-Link client is
        // not busy.
        bool canDemo = !_busy && _client is not { Busy: true };
        // The store is reopened only when the options dialog reports a change.
        if (ShowOptions(canDemo, page))
            ReopenStore(rootBefore, rootSettingBefore);
    }

    // --- コースの特徴 ---

    private void MenuCourseCharacteristics_Click(object sender, EventArgs e)
    {
        // Only one such window is kept open: an existing one is brought to the front instead of
        // opening a second.
        FormCourseCharacteristics existing =
            MdiChildren.OfType<FormCourseCharacteristics>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        ShowChild(() => new FormCourseCharacteristics(this), "コースの特徴");
    }

    // --- ペースの基準 ---

    private void MenuRpciKijun_Click(object sender, EventArgs e)
    {
        // Same single-window rule: an existing one is activated instead of opening another.
        FormRpciKijun existing = MdiChildren.OfType<FormRpciKijun>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        ShowChild(() => new FormRpciKijun(this), "ペースの基準");
    }

    // --- レースレベルの基準 ---

    private void MenuRaceLevelKijun_Click(object sender, EventArgs e)
    {
        // Same single-window rule as the windows above.
        FormRaceLevelKijun existing = MdiChildren.OfType<FormRaceLevelKijun>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        ShowChild(() => new FormRaceLevelKijun(this), "レースレベルの基準");
    }

    private void MenuJvSettings_Click(object sender, EventArgs e)
    {
        // The JV-Link settings screen is not opened while `EnsureJvFree` returns false.
        if (!EnsureJvFree()) return;
        try
        {
            // Passes this form's window handle as the owner of the JV-Link settings screen.
            Client.ShowSettings(Handle);
        }
        catch (Exception ex) when (ex is JvLinkException or InvalidOperationException
                                      or System.Runtime.InteropServices.COMException)
        {
            // A failure is only shown to the user; nothing else is changed.
            MessageBox.Show(this, "JV-Link の設定画面を開けませんでした。\n" + ex.Message,
                "JV-Link の設定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // --- 参照（データ／参照） ---

    /// <summary>レース一覧を開く。</summary>
    private void MenuRaceList_Click(object sender, EventArgs e) => ShowRaceList();

    /// <summary>成績開催日選択を開く。開いていれば前に出す。</summary>
    private void MenuKaisaiList_Click(object sender, EventArgs e)
    {
        // Same single-window rule: an existing one is activated instead of opening another.
        FormKaisaiList existing = MdiChildren.OfType<FormKaisaiList>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        ShowChild(() => new FormKaisaiList(this), "成績開催日選択");
    }

    /// <summary>ほかの画面から、レース一覧を指定した日付で開く。</summary>
    public void ShowRaceList(string date8)
    {
        // Opens or brings up the race list first; the date is then applied to the first race list
        // found.
        ShowRaceList();
        MdiChildren.OfType<FormRaceList>().FirstOrDefault()?.ShowDate(date8);
    }
}
