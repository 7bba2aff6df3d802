/*
 * Runs the race-day work phases from the main window: the date picker, the range dialog and the
 * needed-work prompt each hand a delegate to RunWork, which calls into the RaceDayWork service
 * with a status callback and a cancel check. RunWork and RunWithProgress share the
 * _cancelRequested flag, clearing it before a run and reading it afterwards, and both return early
 * unless EnsureJvFree passes. After every RunWork, RaiseComputedChanged is raised and the returned
 * lines are summarised in the status bar, with a message box only when an error was caught.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;
using JvMlKeiba.Store;
using LightningDB;

namespace JvMlKeiba.App;

/// <summary>
/// メイン画面（MDI）。
/// </summary>
public partial class FormMain : Form
{
    /// <summary>選んだ作業を、その開催日に対して行う。</summary>
    private void PickAndRun(WorkPhase phase)
    {
        // Checked before any dialog so the user is not asked to pick a date while the check fails;
        // RunWork checks again before running.
        if (!EnsureJvFree()) return;
        var work = _services!.RaceDayWork;
        var dates = work.ListRaceDates();
        if (dates.Count == 0) { MessageBox.Show(this, "開催日がありません。先に差分取得をしてください。", RaceDayWorkService.PhaseName(phase), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Queries the status of every listed date and keeps those still needing this phase; these
        // are marked with an asterisk in the picker and give the initial selection.
        var needed = dates.Select(work.GetStatus).Where(d => d.Needs(phase, work.Steps)).Select(d => d.Date).ToList();
        // 作業が必要な日のうち、いちばん古い日を初期値にする。
        var initial = needed.Count > 0 ? needed.Min(StringComparer.Ordinal) : dates[0];
        // PickRaceDate returns null when the dialog is cancelled, in which case nothing runs.
        var date = PickRaceDate(RaceDayWorkService.PhaseName(phase), dates, initial, needed);
        if (date != null) RunPhase(phase, date);
    }

    /// <summary>指定日に対して作業を行う。</summary>
    public void RunPhase(WorkPhase phase, string date)
    {
        string title = RaceDayWorkService.DisplayDate(date) + " " + RaceDayWorkService.PhaseName(phase);

        // 出走馬名が未確定の日にレース前の準備を始めようとしたら、確定を待つよう伝える。
        if (phase == WorkPhase.Before && _services!.Race.IsEntryListOnly(date, true))
        {
            MessageBox.Show(this,
                RaceDayWorkService.DisplayDate(date) + " は出走馬名表の段階です（枠順がまだ確定していません）。" + Environment.NewLine
                + "レース前の準備は、出馬表を取得してから実行してください。",
                title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returns before RunWork, so no busy state is set and no status line is written.
            return;
        }

        // No per-step callback is given here, unlike RunAllWork, which forwards each step result
        // to _runProgress.
        RunWork(title, (p, c) => _services!.RaceDayWork.RunPhase(phase, date, p, c, null));
    }

    private void MenuWorkAll_Click(object? sender, EventArgs e)
    {
        if (!EnsureJvFree()) return;
        // FindRaceDateRange returns null when there is no race date at all; otherwise From and To
        // preset the dialog range.
        var range = _services!.RaceDayWork.FindRaceDateRange();
        if (range == null) { MessageBox.Show(this, "開催日がありません。先にセットアップをしてください。", "全期間の計算", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        using var dlg = new FormDateRange("全期間の計算",
            "期間のすべての計算（レース前の準備・レース後の更新の手順）を、手順ごとに期間全体に流します。セットアップのあとと同じです。" + Environment.NewLine
            + "RI・レーティングのように前のレースから積み上げる計算は、期間の初めから連続して計算しないと歯抜けになります。長い期間は時間がかかります。",
            range.Value.To);
        dlg.SetRange(range.Value.From, range.Value.To);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The success flag from RunAllWork is not used by this handler.
        RunAllWork(dlg.FromDate8, dlg.ToDate8);
    }

    /// <summary>期間を指定して、手順ごとに全期間へ流す。</summary>
    private bool RunAllWork(string from, string to) => RunWork(
        $"全期間の計算（{RaceDayWorkService.DisplayDateWithYear(from)}〜{RaceDayWorkService.DisplayDateWithYear(to)}）",
        (p, c) => _services!.RaceDayWork.RunAll(from, to, p, c, (step, result) => _runProgress?.ComputeStep(step.Id, result)));

    /// <summary>必要な作業を順に実行する（セットアップのあと／取得のあとに呼ぶ）。</summary>
    public void RunNeeded(List<DayWorkStatus> days)
    {
        // Runs exactly the day list it is given, so callers decide which days are included.
        RunWork("必要な作業をまとめて実行",
            (p, c) => _services!.RaceDayWork.RunNeeded(days, p, c, null));
    }

    /// <summary>JV-Link を使わない作業（配当のあとの計算など）を、進捗・中止付きで実行する。</summary>
    public void RunWithProgress(string title, Action<Action<string, int, int>, Func<bool>> run)
    {
        if (!EnsureJvFree()) return;
        SetBusy(true, title, null, true);
        _cancelRequested = false;
        // No catch here: any exception propagates to the caller after the finally clears the busy
        // state.
        try
        {
            // Application.DoEvents keeps the window repainting while the work runs on the UI
            // thread, which is also how a cancel request can set _cancelRequested mid-run.
            run((msg, done, total) => { SetStatus(msg); SetProgress(done, total); Application.DoEvents(); },
                () => _cancelRequested);
        }
        finally { SetBusy(false); }
    }

    /// <summary>作業（作業中の表示・中止・状態欄の表示）。エラーも中止もなく終われば true。</summary>
    private bool RunWork(string title, Func<Action<string>, Func<bool>, List<string>> run)
    {
        if (!EnsureJvFree()) return false;
        SetBusy(true, title, null, true);
        _cancelRequested = false;
        // Starts empty so the catch path can still append its message when run throws before
        // returning a list.
        List<string> lines = [];
        // Holds the last status message so the error log and the failure line say which step was
        // running.
        string last = "";
        bool error = false;
        try
        {
            lines = run(msg => { last = msg; SetStatus(msg); Application.DoEvents(); }, () => _cancelRequested);
        }
        catch (Exception ex) when (ex is IOException or LightningException or InvalidOperationException)
        {
            // Only these three exception types are caught; any other propagates, though the
            // finally still clears the busy state.
            error = true;
            ErrorLog.Write(title + "（" + last + "）", ex);
            lines.Add("計算できませんでした（" + last + "）");
            lines.Add(ex.Message);
        }
        finally { SetBusy(false); }

        // Raised whatever the outcome: error, cancel, nothing to do or done.
        RaiseComputedChanged();
        // Caps the shown text at 30 lines; with 45 lines the first 30 are kept and "ほか 15 行" is
        // appended.
        var shown = lines.Count > 30 ? lines.Take(30).Append($"ほか {lines.Count - 30} 行").ToList() : lines;
        string messageText = lines.Count == 0 ? "必要な作業はありませんでした" : string.Join(Environment.NewLine, shown);
        // Read after the run, so it reflects a cancel requested at any point during it.
        bool cancelled = _cancelRequested;
        // Priority is error, then cancelled, then nothing done, then completed.
        string status = error ? "計算できませんでした" : cancelled ? "中止しました" : lines.Count == 0 ? "必要な作業はありませんでした" : "完了しました";
        SetStatus(title + ": " + status, lines.Count == 0 ? null : string.Join(Environment.NewLine, shown));
        if (error) MessageBox.Show(this, messageText, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return !error && !cancelled;
    }

    /// <summary>未実行の作業があれば、まとめて実行するかを聞く（確認の設定が切れていれば聞かない）。</summary>
    private void PromptNeededWork()
    {
        List<DayWorkStatus> needed;
        // A read failure silently skips the prompt instead of reporting an error.
        try { needed = _services!.RaceDayWork.FindNeeded(); }
        catch (Exception ex) when (ex is IOException or LightningException) { return; }
        if (needed.Count == 0) return;
        // With the confirmation setting off the work runs without asking; with it on it runs only
        // when the user answers Yes.
        if (!AppConfig.Instance.AskBeforeWorkAfterFetch || AskNeededWork(needed)) RunNeeded(needed);
    }

    /// <summary>未実行の作業があるときに、まとめて実行してよいかを聞く。</summary>
    private bool AskNeededWork(List<DayWorkStatus> needed)
    {
        var steps = _services!.RaceDayWork.Steps;
        // Lists one line per needed phase per day, in ordinal date order, with Before listed ahead
        // of After for the same day.
        var lines = needed.OrderBy(d => d.Date, StringComparer.Ordinal)
            .SelectMany(d => new[] { WorkPhase.Before, WorkPhase.After }.Where(p => d.Needs(p, steps))
                .Select(p => "・" + RaceDayWorkService.DisplayDate(d.Date) + " " + RaceDayWorkService.PhaseName(p)));
        string text = "次の作業が完了していないか、計算のあとに成績が追加されています。いま実行しますか？" + Environment.NewLine
            + Environment.NewLine + string.Join(Environment.NewLine, lines);
        return MessageBox.Show(this, text, "作業の状況", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    /// <summary>計算が終わった期間を記録し、状態欄を更新する。</summary>
    private void Recorded(string stepId, string from, string to)
    {
        // A failure to record is swallowed, and RaiseComputedChanged below is still raised.
        try { _services!.RaceDayWork.RecordComputed(stepId, from, to); }
        catch (Exception ex) when (ex is IOException or LightningException) { /* 記録できなくても計算結果はある */ }
        RaiseComputedChanged();
    }

    private string? PickRaceDate(string title, List<string> dates, string initial, ICollection<string> needed)
    {
        using var dlg = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12), Font = Font, ShowInTaskbar = false
        };
        var flow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        flow.Controls.Add(new Label { Text = "開催日（＊は作業が必要な日）", AutoSize = true });
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        // Items are added in the same order as dates, so SelectedIndex maps straight back into the
        // dates list.
        foreach (var d in dates) combo.Items.Add(RaceDayWorkService.DisplayDate(d) + (needed.Contains(d) ? " ＊" : ""));
        // IndexOf returns -1 when initial is not in dates, which Math.Max turns into the first
        // entry.
        combo.SelectedIndex = Math.Max(0, dates.IndexOf(initial));
        flow.Controls.Add(combo);
        var btns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, AutoSize = true };
        var ok = new Button { Text = "実行", DialogResult = DialogResult.OK, AutoSize = true };
        // The panel flows right to left, so the cancel button, added first, sits at the right
        // edge.
        btns.Controls.Add(cancel); btns.Controls.Add(ok);
        flow.Controls.Add(btns);
        dlg.Controls.Add(flow);
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        AppIcon.Apply(dlg);
        // Returns the raw date string rather than the displayed text, or null on cancel or close.
        return dlg.ShowDialog(this) == DialogResult.OK ? dates[combo.SelectedIndex] : null;
    }
}
