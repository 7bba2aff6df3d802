/*
 * Main MDI window: it adds extra menu items when built, loads plugins, downloads missing add-on
 * packages, and keeps odds and race-day info fetched for one race day while the app runs. Add-on
 * installs run on a pool thread while the UI thread polls them for progress. Auto-fetch is driven
 * by a Windows Forms timer, so every tick runs on the UI thread. The _busy flag is shared by
 * installs, auto-fetch and CSV export, and each one checks it. StartOddsAutoFetch resets all
 * _autoFetch* state before creating the timer, and StopOddsAutoFetch disposes the timer and nulls
 * it, which is what IsOddsAutoFetching reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App
{
    /// <summary>メイン画面（MDI）。基本的な検索メニュー＋システムメニュー。</summary>
    public partial class FormMain : Form
    {
        /// <summary>追加データの取得の画面の見出し。</summary>
        private const string AddonTitle = "追加データのダウンロード";
        // --- 速報・オッズの自動取得（中央）---
        /// <summary>自動取得を見る間隔（秒）。実際の取得は OddsAutoFetchSchedule で間引く。</summary>
        private const int AutoFetchTickSeconds = 15;
        /// <summary>開催の速報を取り直す間隔（分）。</summary>
        private const int AutoFetchInfoMinutes = 10;
        /// <summary>連続で失敗したら自動取得を止める回数。取得中で飛ばしたのは数えない。</summary>
        private const int AutoFetchMaxFailures = 3;
        /// <summary>自動取得のタイマー（null のときは止まっている）。</summary>
        private System.Windows.Forms.Timer? _autoFetchTimer;
        /// <summary>取得の間引き（オッズの間隔の設定に従う）。</summary>
        private OddsAutoFetchSchedule _autoFetchSchedule = null!;
        /// <summary>自動取得している開催日（取得の対象であるレースの日付）。</summary>
        private DateTime _autoFetchDay;
        /// <summary>直近に速報を取得した日時。</summary>
        private DateTime _autoFetchInfoAt;
        /// <summary>今の連続で失敗した回数（取得中で飛ばしたのは入れない）。</summary>
        private int _autoFetchFailures;
        private readonly AppConfig _config = AppConfig.Instance;
        private JvDataStore _store = null!;
        private ComputedStore? _computed;
        private AppServices _services = null!;
        private JvLinkClient _client = null!;
        private bool _busy;
        private bool _cancelRequested;
        private const string UpgradeTitle = "データの変換";
        private const string UpgradeCaption = "バージョンアップに伴うデータの変換中です。\nしばらくお待ちください…";
        private bool _openedAtStartup;
        private FormProgress? _progress;
        private FormRunProgress? _runProgress;
        private IContainer? components;
        private MenuStrip menuStrip = null!;
        private ToolStripMenuItem menuFile = null!;
        private ToolStripMenuItem menuExit = null!;
        private ToolStripMenuItem menuOpenDataFolder = null!;
        private ToolStripMenuItem menuOpenOutputFolder = null!;
        private ToolStripMenuItem menuOpenJvLog = null!;
        private ToolStripSeparator menuFileSeparator = null!;
        private ToolStripMenuItem menuBackup = null!;
        private ToolStripMenuItem menuRestore = null!;
        private ToolStripSeparator menuFileSepBackup = null!;
        private ToolStripMenuItem menuData = null!;
        private ToolStripMenuItem menuWorkStatus = null!;
        private ToolStripMenuItem menuWorkBefore = null!;
        private ToolStripMenuItem menuWorkAfter = null!;
        private ToolStripMenuItem menuWorkAll = null!;
        private ToolStripSeparator menuDataSep5 = null!;
        private ToolStripMenuItem menuIndividual = null!;
        private ToolStripMenuItem menuIndividualBefore = null!;
        private ToolStripSeparator menuIndividualSep = null!;
        private ToolStripMenuItem menuIndividualAfter = null!;
        private ToolStripMenuItem menuSetup = null!;
        private ToolStripMenuItem menuRefetch = null!;
        private ToolStripMenuItem menuUpdate = null!;
        private ToolStripMenuItem menuRaceDay = null!;
        private ToolStripMenuItem menuCancel = null!;
        private ToolStripSeparator menuDataSep1 = null!;
        private ToolStripMenuItem menuRebuild = null!;
        private ToolStripSeparator menuDataSep2 = null!;
        private ToolStripSeparator menuDataSep3 = null!;
        private ToolStripMenuItem menuRaceUmaDerived = null!;
        private ToolStripMenuItem menuKishuAnalytics = null!;
        private ToolStripMenuItem menuChokyoshiAnalytics = null!;
        private ToolStripMenuItem menuHanshokuAnalytics = null!;
        private ToolStripMenuItem menuCourseAnalytics = null!;
        private ToolStripMenuItem menuKishuKyakushitsuAnalytics = null!;
        private ToolStripMenuItem menuRaceUmaLap = null!;
        private ToolStripMenuItem menuUmaRating = null!;
        private ToolStripMenuItem menuRi = null!;
        private ToolStripMenuItem menuGraphPagerank = null!;
        private ToolStripMenuItem menuHanroDailyStats = null!;
        private ToolStripSeparator menuDataSep4 = null!;
        private ToolStripMenuItem menuComment = null!;
        private ToolStripSeparator menuDataSepTraining = null!;
        private ToolStripMenuItem menuModelTraining = null!;
        private ToolStripMenuItem menuCommentExport = null!;
        private ToolStripMenuItem menuJvSettings = null!;
        private ToolStripMenuItem menuSettings = null!;
        private ToolStripMenuItem menuOptions = null!;
        private ToolStripMenuItem menuCourseCharacteristics = null!;
        private ToolStripMenuItem menuRpciKijun = null!;
        private ToolStripMenuItem menuRaceLevelKijun = null!;
        private ToolStripMenuItem menuKeitoColors = null!;
        private ToolStripMenuItem menuView = null!;
        private ToolStripMenuItem menuRaceList = null!;
        private ToolStripMenuItem menuKaisaiList = null!;
        private ToolStripMenuItem menuRaceUmaSearch = null!;
        private ToolStripMenuItem menuUmaSearch = null!;
        private ToolStripMenuItem menuBakenSummary = null!;
        private ToolStripMenuItem menuRaceSearch = null!;
        private ToolStripMenuItem menuPageRankAnalysis = null!;
        private ToolStripMenuItem menuRatingAnalysis = null!;
        private ToolStripMenuItem menuRiAnalysis = null!;
        private ToolStripMenuItem menuClassStay = null!;
        private ToolStripMenuItem menuFeatureDictionary = null!;
        private ToolStripMenuItem menuBacktest = null!;
        private ToolStripMenuItem menuDecisionTree = null!;
        private ToolStripMenuItem menuShapDependence = null!;
        private ToolStripMenuItem menuKishuList = null!;
        private ToolStripMenuItem menuChokyoshiList = null!;
        private ToolStripMenuItem menuWindow = null!;
        private ToolStripMenuItem menuCascade = null!;
        private ToolStripMenuItem menuTileVertical = null!;
        private ToolStripMenuItem menuTileHorizontal = null!;
        private StatusStrip statusStrip = null!;
        private ToolStripStatusLabel statusLabel = null!;
        private ToolStripProgressBar statusProgress = null!;
        private ToolStripMenuItem menuDataVolume = null!;
        private ToolStripStatusLabel _statusVersion = null!;
        private ToolStripStatusLabel _statusJv = null!;
        private const string StatusIndent = "  ";
        private const int VersionGap = 4;
        private bool _checkingUpdate;
        private ToolStrip _toolBar = null!;

        /// <summary>
        /// 同梱の計算用のデータ・モデルがなければ取得する（起動時に一度だけ。
        /// もう入っていればネットワークに出ない）。
        /// </summary>
        private void InstallStartupAddonsIfNeeded()
        {
            // The seeds package is tried before the models package, and both return values are
            // ignored. A package that IsNeeded reports as present returns at once, so this costs
            // nothing once installed.
            InstallAddonIfNeeded("seeds", "計算用の追加データ（RI・レーティング・PageRank）");
            InstallAddonIfNeeded("models", "同梱の予測モデル");
        }

        /// <summary>学習のプログラムを取得する（もう入っていればネットワークに出ない）。</summary>
        internal bool EnsureTrainingProgram()
        {
            // True when the training package is already present or was just installed. False when
            // it is missing and could not be fetched, or when the form is busy.
            return InstallAddonIfNeeded("training", "学習のプログラム");
        }

        /// <summary>欠けている追加データのパッケージを取得する（進捗をステータスバーに出す）。取得できなかったとき false。</summary>
        private bool InstallAddonIfNeeded(string name, string what)
        {
            // The return value is whether the package is still needed, inverted: when not needed
            // it is true, and when busy but still needed it is false, so callers see a failure
            // without any download attempt.
            if (_busy || !AddonPackages.IsNeeded(name))
            {
                return !AddonPackages.IsNeeded(name);
            }
            AddonPackage? package = AddonPackages.Find(name);
            // With no package definition under this name, the result again reflects IsNeeded,
            // which is false whenever the package is still missing.
            if (package == null)
            {
                return !AddonPackages.IsNeeded(name);
            }
            // The URL is read into a local here, so the background lambda captures this value
            // rather than reading the config itself.
            string url = _config.UpdateUrl;
            // done and total are written by the pool thread's callback and read by the UI loop.
            // total starts at package.Size so the progress text has a denominator before the first
            // callback.
            long done = 0;
            long total = package.Size;
            SetBusy(true, AddonTitle, $"{what}（{AddonPackages.SizeText(package.Size)}）をダウンロードしています。\nしばらくお待ちください…");
            string? error;
            try
            {
                // The callback uses Interlocked.Exchange and the loop uses Interlocked.Read, so
                // the 64-bit counters are never read half-written.
                Task<string?> task = Task.Run(() => AddonPackages.Install(package, url, (d, t) => { Interlocked.Exchange(ref done, d); Interlocked.Exchange(ref total, t); }));
                // The UI thread blocks in 100 ms waits and refreshes the progress text after each
                // one. If Install throws, Task.Wait rethrows it wrapped in an AggregateException.
                while (!task.Wait(100))
                {
                    Progress($"{what}をダウンロードしています… {AddonPackages.SizeText(Interlocked.Read(ref done))} / {AddonPackages.SizeText(Interlocked.Read(ref total))}");
                }
                // Install returns null on success and an error message otherwise.
                error = task.Result;
            }
            finally
            {
                // Runs even when Wait throws, so the busy state is always cleared before the
                // exception leaves this method.
                SetBusy(false);
            }
            if (error == null)
            {
                SetStatus(what + "をダウンロードしました");
                return true;
            }
            // The package is still missing, so the next startup call will try again.
            SetStatus(what + "をダウンロードできませんでした（次回もう一度ダウンロードします）: " + error);
            return false;
        }

        // --- 速報・オッズの自動取得（中央。起動しているあいだ動く）---

        /// <summary>速報・オッズの自動取得を動かしているか。</summary>
        public bool IsOddsAutoFetching { get { return (_autoFetchTimer != null); } }

        /// <summary>自動取得している開催日。</summary>
        public DateTime OddsAutoFetchDay { get { return (_autoFetchDay); } }

        /// <summary>自動取得を始めたか止めたとき（ツールバーの表示を合わせる）。</summary>
        public event Action? OddsAutoFetchChanged;

        /// <summary>指定した開催日の速報・オッズの自動取得を始める（もう動いていたらその日に切り替える）。</summary>
        public void StartOddsAutoFetch(DateTime day)
        {
            // Switching days passes a null reason, so only the JV status changes and the status
            // bar is not written.
            if (IsOddsAutoFetching)
            {
                StopOddsAutoFetch(null);
            }
            List<Race> days = _services.Race.GetByRaceDate(Date8.ToDate8(day), true);
            // Both counts use the current time. A day where every race is already settled shows
            // its count in the message, for example "12 レースとも…", and nothing starts.
            int target = days.Count(r => OddsAutoFetchSchedule.IsTarget(r, DateTime.Now));
            int awaiting = days.Count(r => OddsAutoFetchSchedule.IsAwaitingResult(r, DateTime.Now));
            if (target == 0 && awaiting == 0)
            {
                // A zero count means no races are stored for that date, so the message asks for
                // the entry list first.
                MessageBox.Show(this, days.Count == 0 ? $"{day:M/d} の中央のレースがありません。先に出馬表を取得してください。" : $"{day:M/d} には、これから速報・オッズを取得するレースがありません（{days.Count} レースとも成績が確定しているか、発走から時間がたっています）。", "速報・オッズ自動取得", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only the date part is kept, because each tick rebuilds the Date8 key from it.
            _autoFetchDay = day.Date;
            // The schedule receives a delegate rather than an array, so it can read the interval
            // setting as it stands when it runs.
            _autoFetchSchedule = new OddsAutoFetchSchedule(() => _config.OddsAutoFetchSeconds);
            // MinValue makes now minus _autoFetchInfoAt huge, so the first tick always fetches
            // race-day info.
            _autoFetchInfoAt = DateTime.MinValue;
            _autoFetchFailures = 0;
            // 15 × 1000 = 15000 ms. Each tick only checks whether anything is due; the actual
            // fetch spacing comes from the schedule.
            _autoFetchTimer = new System.Windows.Forms.Timer { Interval = AutoFetchTickSeconds * 1000 };
            _autoFetchTimer.Tick += (s, e) => AutoFetchTick();
            _autoFetchTimer.Start();
            // Normalize's result is used only for the smallest and largest interval shown in the
            // status text.
            int[] seconds = OddsAutoFetchSchedule.Normalize(_config.OddsAutoFetchSeconds);
            SetJvStatus($"自動取得 {DateTime.Now:HH:mm:ss} 開始", $"{day:M/d} の速報・オッズの自動取得を開始しました（対象 {target} レース）");
            SetStatus($"{day:M/d} の速報・オッズの自動取得を開始しました（オッズの対象 {target} レース・成績待ち {awaiting} レース。オッズの間隔は {OddsAutoFetchSchedule.DescribeSeconds(seconds.Min())} 〜 {OddsAutoFetchSchedule.DescribeSeconds(seconds.Max())}）");
            OddsAutoFetchChanged?.Invoke();
            // Runs one tick at once, so the first fetch does not wait 15 seconds.
            AutoFetchTick();
        }

        /// <summary>速報・オッズの自動取得を止める（終わったとき・切り替えるとき）。</summary>
        public void StopOddsAutoFetch(string? reason)
        {
            // A second call while stopped does nothing.
            if (!IsOddsAutoFetching)
            {
                return;
            }
            // Stopping before Dispose, then nulling the field, makes IsOddsAutoFetching false, so
            // any later tick returns immediately.
            _autoFetchTimer!.Stop();
            _autoFetchTimer.Dispose();
            _autoFetchTimer = null;
            SetJvStatus($"自動取得を終了 {DateTime.Now:HH:mm:ss}", reason == null ? "速報・オッズの自動取得を終了しました" : "速報・オッズの自動取得を終了しました（" + reason + "）");
            // Only an explicit reason goes to the status bar, and the JV status above is written
            // in both cases.
            if (reason != null)
            {
                SetStatus("速報・オッズの自動取得を終了しました（" + reason + "）");
            }
            OddsAutoFetchChanged?.Invoke();
        }

        /// <summary>AutoFetchTickSeconds ごとに呼ばれる。動いていないとき・取得中（JV-Link を使っているほか）は飛ばす。</summary>
        private void AutoFetchTick()
        {
            // A tick skipped here is not a failure. It is simply retried on the next tick 15
            // seconds later.
            if (!IsOddsAutoFetching || _busy || (_client != null && _client.Busy))
            {
                return;
            }
            DateTime now = DateTime.Now;
            string date8 = Date8.ToDate8(_autoFetchDay);
            // Races are re-read each tick, so results or cancellations stored by earlier fetches
            // shrink the target set.
            List<Race> all = _services.Race.GetByRaceDate(date8, true);
            List<Race> targets = all.Where(r => OddsAutoFetchSchedule.IsTarget(r, now)).ToList();
            int awaiting = all.Count(r => OddsAutoFetchSchedule.IsAwaitingResult(r, now));
            // 対象も、成績を待つレースもないなら、この日は終わり
            if (targets.Count == 0 && awaiting == 0)
            {
                // The reason checks whether every race has a result or is cancelled. An empty list
                // also satisfies All, so a day with no races gets the first reason.
                StopOddsAutoFetch(all.All(r => r.DataKubun.HasResult || r.DataKubun.IsCancelled) ? "全レースの成績がそろいました" : "取得するレースが無くなりました");
                return;
            }
            // Due returns the targets whose own interval has elapsed since MarkFetched last
            // recorded them.
            List<Race> due = _autoFetchSchedule.Due(targets, now);
            // With info fetched at 10:00:00, a tick at 10:09:45 gives 9.75 minutes, so it is not
            // due; one at 10:10:00 gives 10, so it is due.
            bool infoDue = (now - _autoFetchInfoAt).TotalMinutes >= AutoFetchInfoMinutes;
            if (due.Count == 0 && !infoDue)
            {
                // Returning here means JV-Link is not used on this tick.
                return;
            }
            // Set directly rather than through SetBusy. The finally block clears it even when an
            // exception is not caught here.
            _busy = true;
            try
            {
                JvImporter importer = new JvImporter(Client, _store);
                if (infoDue)
                {
                    // The timestamp moves only after FetchRaceDayInfo returns. If it throws, the
                    // old time stays and the next tick tries again.
                    importer.FetchRaceDayInfo(_autoFetchDay);
                    _autoFetchInfoAt = now;
                }
                // ok counts the races FetchOddsRaces reports as fetched, out of due.Count
                // requested.
                int ok = importer.FetchOddsRaces(due.Select(r => r.RaceCode.Value).ToList());
                foreach (Race race in due)
                {
                    // Every due race is stamped with now, so the schedule measures its next
                    // interval from this tick.
                    _autoFetchSchedule.MarkFetched(race, now);
                }
                // A successful tick resets the counter, so only failures in a row can stop
                // auto-fetch.
                _autoFetchFailures = 0;
                // With odds targets left, the next time comes from the schedule. Otherwise it is
                // the next info fetch, for example info at 10:00 gives 10:10. A null from NextDue
                // leaves "次" out of the text.
                DateTime? nextOdds = targets.Count > 0 ? _autoFetchSchedule.NextDue(targets, now) : _autoFetchInfoAt.AddMinutes(AutoFetchInfoMinutes);
                // With 3 due, 2 fetched and info due, the text reads "オッズ 2/3・速報". With nothing
                // due, only "速報" was fetched.
                string fetched = (due.Count > 0 ? $"オッズ {ok}/{due.Count}" + (infoDue ? "・速報" : "") : "速報");
                SetJvStatus($"自動取得 {now:HH:mm:ss} {fetched}" + (nextOdds != null ? $" 次 {nextOdds:HH:mm:ss}" : ""), $"速報・オッズ自動取得 {_autoFetchDay:M/d}（オッズの対象 {targets.Count} レース・成績待ち {awaiting} レース）");
            }
            catch (Exception ex) when (ex is JvLinkException || ex is InvalidOperationException || ex is IOException || ex is System.Runtime.InteropServices.COMException || ex is LightningDB.LightningException)
            {
                // Only the listed exception types are counted. Any other type escapes the timer
                // handler, after the finally block clears _busy.
                _autoFetchFailures++;
                // Line breaks become spaces so the message fits on one status line.
                string message = ex.Message.ReplaceLineEndings(" ");
                SetJvStatus(FetchStatusText.Failed($"自動取得（{_autoFetchFailures} 回目）", message), $"速報・オッズを自動取得できませんでした（{_autoFetchFailures} 回目）: {message}");
                // With the limit at 3, a success between two failures resets the count, so it
                // takes three failed ticks in a row to stop.
                if (_autoFetchFailures >= AutoFetchMaxFailures)
                {
                    StopOddsAutoFetch($"{AutoFetchMaxFailures} 回続けて取得できませんでした");
                }
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>コメント（手動で書く予想のコメント）をファイルに書き出す（出力先のフォルダを初期位置にして選ぶ）。</summary>
        private void MenuCommentExport_Click(object? sender, EventArgs e)
        {
            // Nothing is exported when EnsureJvFree returns false.
            if (!EnsureJvFree())
            {
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "コメントの出力";
                dialog.Filter = "CSV (*.csv)|*.csv";
                dialog.FileName = $"コメント_{DateTime.Now:yyyyMMdd}.csv";
                // A null from EnsureOutputRoot becomes an empty string, which leaves the dialog on
                // its default folder.
                dialog.InitialDirectory = AppConfig.Instance.EnsureOutputRoot() ?? "";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                SetBusy(true, "コメントの出力");
                string? error = null;
                try
                {
                    // Progress is passed as the callback for row progress, and the return value is
                    // the number of rows written.
                    int count = _services.RaceUmaComment.ExportCsv(dialog.FileName, Progress);
                    SetStatus($"{count} 件を出力しました（{dialog.FileName}）");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is LightningDB.LightningException)
                {
                    // Only the message is built here. It is shown after SetBusy(false), so the
                    // dialog appears once the busy state is cleared.
                    error = "出力できませんでした。" + Environment.NewLine + ex.Message;
                }
                finally
                {
                    SetBusy(false);
                }
                if (error != null)
                {
                    // The status bar gets a one-line form, with the line break replaced by an
                    // indent.
                    SetStatus(error.Replace(Environment.NewLine, StatusIndent));
                    MessageBox.Show(this, error, "コメントの出力", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Kept as fields so the constructor can insert the owner and breeder items relative to the
        /// chokyoshi master item.
        /// </summary>
        private readonly ToolStripMenuItem _menuKishuMasterList = new ToolStripMenuItem("騎手一覧(&J)");
        private readonly ToolStripMenuItem _menuChokyoshiMasterList = new ToolStripMenuItem("調教師一覧(&T)");

        public FormMain()
        {
            // Must run first, because every insert below looks up designer menu items with
            // IndexOf.
            InitializeComponent();
            AppIcon.Apply(this);
            Text = AppInfo.Product + " " + AppInfo.Version;
            // Created only for its effect on this form; no reference is kept.
            new JvMlKeiba.Controls.MdiWindowBar(this);
            SetupToolBar();
            SetupHelpMenu();
            {
                ToolStripMenuItem yosou = new ToolStripMenuItem("予想ロジック(&Y)");
                yosou.Click += (s, e) => ShowYosouLogic(null);
                // Placed just below the model training item in the Data menu.
                menuData.DropDownItems.Insert(menuData.DropDownItems.IndexOf(menuModelTraining) + 1, yosou);
            }
            {
                ToolStripMenuItem tokubetsu = new ToolStripMenuItem("特別登録(&Q)");
                tokubetsu.Click += (s, e) => ShowTokubetsu();
                menuView.DropDownItems.Insert(menuView.DropDownItems.IndexOf(menuRaceList) + 1, tokubetsu);
            }
            {
                ToolStripMenuItem backtest = new ToolStripMenuItem("予想ロジックの成績(&Y)");
                backtest.Click += (s, e) => ShowYosouBacktest(null);
                menuView.DropDownItems.Insert(menuView.DropDownItems.IndexOf(menuBacktest) + 1, backtest);
            }
            {
                ToolStripMenuItem kishu = _menuKishuMasterList;
                kishu.Click += (s, e) => ShowSeisekiMasterList(JvMlKeiba.Domain.Entities.CheckKind.Kishu);
                ToolStripMenuItem chokyoshi = _menuChokyoshiMasterList;
                chokyoshi.Click += (s, e) => ShowSeisekiMasterList(JvMlKeiba.Domain.Entities.CheckKind.Chokyoshi);
                // Both items go to the same index. Inserting kishu second pushes chokyoshi down,
                // so the order becomes chokyoshi list, kishu master, chokyoshi master.
                menuView.DropDownItems.Insert(menuView.DropDownItems.IndexOf(menuChokyoshiList) + 1, chokyoshi);
                menuView.DropDownItems.Insert(menuView.DropDownItems.IndexOf(menuChokyoshiList) + 1, kishu);
            }
            ToolStripMenuItem banushi = new ToolStripMenuItem("馬主一覧(&N)");
            banushi.Click += (s, e) => ShowShokinMasterList(true);
            ToolStripMenuItem seisansha = new ToolStripMenuItem("生産者一覧(&Z)");
            seisansha.Click += (s, e) => ShowShokinMasterList(false);
            // The same trick puts banushi first and then seisansha after the chokyoshi master
            // item.
            menuView.DropDownItems.Insert(menuView.DropDownItems.IndexOf(_menuChokyoshiMasterList) + 1, seisansha);
            menuView.DropDownItems.Insert(menuView.DropDownItems.IndexOf(_menuChokyoshiMasterList) + 1, banushi);
            ToolStripMenuItem check = new ToolStripMenuItem("チェック馬一覧(&H)");
            check.Click += (s, e) => ShowCheckUmaList();
            // The check-horse list follows seisansha, and the training list follows it, which ends
            // this chain of inserts.
            menuView.DropDownItems.Insert(menuView.DropDownItems.IndexOf(seisansha) + 1, check);
            ToolStripMenuItem chokyo = new ToolStripMenuItem("調教一覧(&O)");
            chokyo.Click += (s, e) => ShowChokyoList(null);
            menuView.DropDownItems.Insert(menuView.DropDownItems.IndexOf(check) + 1, chokyo);
            // 一覧の纏まりの境に区切りを入れる
            ToolStripItem[] borders = { menuKishuList, menuRaceSearch, menuBakenSummary, menuFeatureDictionary };
            // IndexOf is looked up again for each border, because each separator inserted before
            // it shifts the positions of the items after it.
            foreach (ToolStripItem border in borders)
            {
                menuView.DropDownItems.Insert(menuView.DropDownItems.IndexOf(border), new ToolStripSeparator());
            }
            // 開いている子ウィンドウを閉じる項目をウィンドウメニューに足す
            ToolStripMenuItem close = new ToolStripMenuItem("閉じる(&X)") { ShortcutKeys = Keys.Control | Keys.W };
            // With no active child, the ?. makes Ctrl+W do nothing.
            close.Click += (s, e) => ActiveMdiChild?.Close();
            menuWindow.DropDownItems.Add(new ToolStripSeparator());
            menuWindow.DropDownItems.Add(close);
            SetupHistoryMenu();
            DialogCentering centering = DialogCentering.Install(this);
            // The centering helper lives exactly as long as this form.
            FormClosed += (s, e) => centering.Dispose();
            // 拡張機能（プラグイン）を読み込む
            PluginManager.LoadAll(this);
            List<LoadedPlugin> failed = PluginManager.Plugins.Where(p => p.Error != null).ToList();
            if (failed.Count > 0)
            {
                // The message waits for Shown so it appears on the visible status bar. A plugin
                // with no manifest name is listed by its folder name.
                Shown += (s, e) => SetStatus("読み込めなかった拡張機能: " + string.Join("・", failed.Select(p => (p.Manifest?.Name ?? Path.GetFileName(p.Dir)) + "（" + p.Error + "）")));
            }
        }

        /// <summary>予想ロジックの成績を開く。もう開いていれば、それを前に出してロジックを選び直す。</summary>
        public void ShowYosouBacktest(string? logicName)
        {
            // Only one backtest window is kept. A second request brings it forward and switches
            // the logic instead of opening another.
            FormYosouBacktest? existing = MdiChildren.OfType<FormYosouBacktest>().FirstOrDefault();
            if (existing != null)
            {
                existing.Activate();
                existing.SelectLogic(logicName);
                return;
            }
            ShowChild(() => new FormYosouBacktest(this, logicName), "予想ロジックの成績");
        }

        /// <summary>予想ロジックの成績から、その状態の馬の一覧を開く。</summary>
        public void ShowYosouBacktestUmas(string logicName, string period, string what, IReadOnlyList<JvMlKeiba.Domain.Yosou.YosouBacktestEntry> entries)
        {
            // Each call opens a new window, with no search for one already open.
            ShowChild(() => new FormYosouBacktestUmas(this, logicName, period, what, entries), "予想ロジックの成績の馬");
        }

        /// <summary>レースメモの定型文の設定を開く。</summary>
        public void EditRaceCommentTemplates()
        {
            OpenOptions("レースメモの定型文");
        }

        /// <summary>設定を保存したとき。</summary>
        public event Action? OptionsSaved;

        // --- 拡張機能（プラグイン）から使う窓口 ---

        /// <summary>拡張機能の項目をメニューの先頭に足す。</summary>
        internal void AddPluginMenuItem(JvMlKeiba.Plugin.PluginMenu menu, string text, Action onClick)
        {
            // Any PluginMenu value not listed here falls back to the Data menu.
            ToolStripMenuItem parent = menu switch
            {
                JvMlKeiba.Plugin.PluginMenu.DataComment => menuComment,
                JvMlKeiba.Plugin.PluginMenu.View => menuView,
                JvMlKeiba.Plugin.PluginMenu.Settings => menuSettings,
                _ => menuData,
            };
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            // An exception from the plugin's handler is caught and shown on the status bar, so it
            // does not escape the click event.
            item.Click += (s, e) =>
            {
                try
                {
                    onClick();
                }
                catch (Exception ex)
                {
                    SetStatus("拡張機能でエラーが起きました: " + ex.Message);
                }
            };
            // Inserting at 0 places each new plugin item above the ones added before it.
            parent.DropDownItems.Insert(0, item);
        }

        /// <summary>画面（子ウィンドウ）を MDI 子ウィンドウで開く（拡張機能から呼ばれる）。</summary>
        internal void ShowPluginChild(Func<Form> create, string kind)
        {
            // Gives plugin code internal access to ShowChild, which is private.
            ShowChild(create, kind);
        }
    }
}
