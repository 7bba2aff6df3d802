/*
 * Implements the main form's File and Help menu actions, the toolbar, the status-bar version label
 * and a few cross-window notifications. Backup and restore share a pattern: a file dialog, then
 * RunWithProgress with a lambda that captures a result or an error message, then a status or
 * message box picked from those captures. The update flow runs from CheckUpdate to AskUpdate and
 * then RunUpdate. CheckUpdate writes a note into the version label through ShowVersion, which
 * resizes it with AlignVersion. Toolbar buttons built by MenuButton forward clicks to menu items
 * and mirror their Enabled state. Saves and recalculations raise events that open windows
 * subscribe to.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Jv;
using JvMlKeiba.Services;
using JvMlKeiba.Store;
namespace JvMlKeiba.App;

public partial class FormMain : Form
{
    private void MenuOpenDataFolder_Click(object sender, EventArgs e)
    {
        // The folder is created first if needed, so a fresh install opens an empty folder rather
        // than showing an error.
        OpenFolder(AppConfig.Instance.DataRoot);
    }

    private void MenuOpenOutputFolder_Click(object sender, EventArgs e)
    {
        OpenFolder(AppConfig.Instance.OutputRoot);
    }

    private void MenuOpenJvLog_Click(object sender, EventArgs e)
    {
        string text = JvMlKeiba.Store.JvLog.LogPath;
        // A missing log gets an explanatory message instead of letting Notepad start with a file
        // that does not exist.
        if (!File.Exists(text))
        {
            MessageBox.Show(this, "JV-Link のログがまだありません。\r\n差分取得・セットアップ・速報取得などで JV-Link を使用すると作成されます。\r\n\r\n" + text, "JV-Link のログ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Prefers the Notepad in the system directory. If it is not there, the bare name is handed
        // to the shell to resolve.
        string text2 = Path.Combine(Environment.SystemDirectory, "notepad.exe");
        if (!File.Exists(text2))
        {
            text2 = "notepad.exe";
        }
        try
        {
            // The path is quoted so that a log path containing spaces reaches Notepad as one
            // argument.
            Process.Start(new ProcessStartInfo(text2, "\"" + text + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Win32Exception ex)
        {
            ShowOpenError(text, ex);
        }
        catch (InvalidOperationException ex2)
        {
            ShowOpenError(text, ex2);
        }
    }

    private void MenuBackup_Click(object sender, EventArgs e)
    {
        // A false result from EnsureJvFree stops the backup before any dialog is shown.
        if (!EnsureJvFree()) return;
        using SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.Title = "バックアップ";
        saveFileDialog.Filter = "zip (*.zip)|*.zip";
        // The default name carries the current date and time to the minute, so repeated backups do
        // not collide.
        saveFileDialog.FileName = $"JvMlKeiba_backup_{DateTime.Now:yyyyMMdd_HHmm}.zip";
        // The null fallback leaves InitialDirectory empty, and the dialog then uses its own
        // default folder.
        saveFileDialog.InitialDirectory = AppConfig.Instance.EnsureOutputRoot() ?? "";
        if (saveFileDialog.ShowDialog(this) != DialogResult.OK) return;
        string path = saveFileDialog.FileName;
        BackupResult result = null;
        string error = null;
        // The lambda only records its outcome in result or error. Only the listed I/O and archive
        // exceptions are caught, and anything else propagates.
        RunWithProgress("バックアップ", (Action<string, int, int> report, Func<bool> cancelled) =>
        {
            try
            {
                result = _services.Backup.Create(path, AppInfo.Version, report, cancelled);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                error = ex.Message;
            }
        });
        // The error is checked first. A null result with no error is reported as a cancelled
        // backup.
        if (error != null)
        {
            SetStatus("バックアップできませんでした");
            MessageBox.Show(this, "バックアップできませんでした。\r\n" + path + "\r\n\r\n" + error, "バックアップ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (result == null)
        {
            SetStatus("バックアップを中止しました");
        }
        else
        {
            SetStatus($"バックアップしました（{result.FileCount:0} 個・{NumberText.Mb(result.ZipBytes, 1)} MB）: {path}");
        }
    }

    private void MenuRestore_Click(object sender, EventArgs e)
    {
        if (!EnsureJvFree()) return;
        using OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Title = "復元";
        openFileDialog.Filter = "zip (*.zip)|*.zip";
        openFileDialog.InitialDirectory = AppConfig.Instance.EnsureOutputRoot() ?? "";
        if (openFileDialog.ShowDialog(this) != DialogResult.OK) return;
        string path = openFileDialog.FileName;
        BackupInfo backupInfo;
        // The archive is inspected before anything is changed. This lets the confirmation show its
        // creation time, version and contents, and lets an unreadable file be rejected early.
        try { backupInfo = BackupRestore.Inspect(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, "復元できません。\r\n" + path + "\r\n\r\n" + ex.Message, "復元", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The folder names are joined with a middle dot. "・設定" is appended only when the backup
        // holds settings.
        string text = $"このバックアップから復元しますか？\r\n\r\n作成日時: {backupInfo.CreatedAt}\r\nバージョン: {backupInfo.Version}\r\n" +
                      $"復元するもの: {string.Join("・", backupInfo.Folders)}{(backupInfo.HasSettings ? "・設定" : "")}\r\n\r\n" +
                      "今のデータと設定はデータフォルダの 名前の先頭が before_restore_ のフォルダに移動します。データフォルダの場所は変更されません。\r\n" +
                      "IPAT の認証情報はバックアップに含まれません。\r\n\r\n" +
                      "展開が終わるとアプリを終了します。もう一度起動すると復元します。";
        // The default button is No (Button2), so pressing Enter does not start a restore.
        if (MessageBox.Show(this, text, "復元", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        bool completed = false;
        string error = null;
        RunWithProgress("復元", (Action<string, int, int> report, Func<bool> cancelled) =>
        {
            try
            {
                // Prepare receives the store directory. Its boolean result decides between the
                // cancelled and finished paths below.
                completed = BackupRestore.Prepare(path, _store.Dir, report, cancelled);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                error = ex.Message;
            }
        });
        if (error != null)
        {
            SetStatus("復元できませんでした");
            MessageBox.Show(this, "復元できませんでした。\r\n" + path + "\r\n\r\n" + error, "復元", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // No error together with completed == false is treated as a cancelled restore.
        if (!completed)
        {
            SetStatus("復元を中止しました");
            return;
        }
        MessageBox.Show(this, "復元の準備が完了しました。アプリを終了します。もう一度起動すると復元します。", "復元", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The application closes after preparation, because the confirmation text says the restore
        // takes effect on the next launch.
        Close();
    }

    private void OpenFolder(string dir)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists. Shell execution then
            // opens the folder path with the system's default handler.
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception)
        {
            ShowOpenError(dir, ex);
        }
    }

    private void ShowOpenError(string path, Exception ex)
    {
        MessageBox.Show(this, "開けませんでした。\r\n" + path + "\r\n\r\n" + ex.Message, "開く", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Builds the Help menu, adds a log-folder item to the File menu and creates the two status-bar
    /// labels. It must run before ShowVersion or AlignVersion can do anything.
    /// </summary>
    private void SetupHelpMenu()
    {
        ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem("ヘルプ(&H)");
        ToolStripMenuItem toolStripMenuItem2 = new ToolStripMenuItem("更新を確認(&U)...");
        toolStripMenuItem2.Click += delegate
        {
            CheckUpdate(quiet: false);
        };
        ToolStripMenuItem toolStripMenuItem3 = new ToolStripMenuItem("ホームページ(&W)")
        {
            Enabled = (AppInfo.Website != "")
        };
        toolStripMenuItem3.Click += delegate
        {
            AppInfo.OpenWebsite(this);
        };
        ToolStripMenuItem toolStripMenuItem4 = new ToolStripMenuItem("マニュアル(&M)")
        {
            Enabled = (AppInfo.ManualUrl != "")
        };
        toolStripMenuItem4.Click += delegate
        {
            AppInfo.OpenManual(this);
        };
        ToolStripMenuItem toolStripMenuItem5 = new ToolStripMenuItem("バージョン情報(&A)");
        toolStripMenuItem5.Click += delegate
        {
            // When no JV client exists yet, the About dialog gets an empty link version.
            using (FormAbout formAbout = new FormAbout(_client?.LinkVersion ?? ""))
            {
                formAbout.ShowDialog(this);
            }
        };
        ToolStripMenuItem toolStripMenuItem6 = new ToolStripMenuItem("Jv Odds Visualizer(&O)")
        {
            ToolTipText = "オッズビューワー Jv Odds Visualizer の公開ページを開きます"
        };
        toolStripMenuItem6.Click += delegate
        {
            AppInfo.OpenOddsVisualizer(this);
        };
        ToolStripMenuItem toolStripMenuItem7 = new ToolStripMenuItem("寄附歓迎(&D)")
        {
            ToolTipText = "寄附の受付（PayPal）のページを開きます"
        };
        toolStripMenuItem7.Click += delegate
        {
            AppInfo.OpenDonation(this);
        };
        // Order in the dropdown: update check, website, manual, odds viewer, donation, then a
        // separator before the version dialog.
        toolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
        {
            toolStripMenuItem2,
            toolStripMenuItem3,
            toolStripMenuItem4,
            toolStripMenuItem6,
            toolStripMenuItem7,
            new ToolStripSeparator(),
            toolStripMenuItem5
        });
        menuStrip.Items.Add(toolStripMenuItem);
        ToolStripMenuItem toolStripMenuItem8 = new ToolStripMenuItem("ログのフォルダを開く(&G)");
        toolStripMenuItem8.Click += delegate
        {
            OpenFolder(JvMlKeiba.Store.ErrorLog.Dir);
        };
        // Places the log-folder item directly after the JV-Link log item. If menuOpenJvLog were
        // absent, IndexOf would return -1 and the item would go first.
        menuFile.DropDownItems.Insert(menuFile.DropDownItems.IndexOf(menuOpenJvLog) + 1, toolStripMenuItem8);
        // The version label has a fixed width, because AlignVersion sizes it itself; the JV label
        // stays hidden until something shows it.
        _statusVersion = new ToolStripStatusLabel
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            BorderSides = ToolStripStatusLabelBorderSides.Left,
            BorderStyle = Border3DStyle.Etched
        };
        _statusJv = new ToolStripStatusLabel
        {
            AutoSize = true,
            BorderSides = ToolStripStatusLabelBorderSides.Left,
            BorderStyle = Border3DStyle.Etched,
            Visible = false
        };
        statusStrip.ShowItemToolTips = true;
        // _statusJv is added before _statusVersion, so the version label is the last item in the
        // strip.
        statusStrip.Items.Add(_statusJv);
        statusStrip.Items.Add(_statusVersion);
        // Any resize of the status strip recomputes the version label's width.
        statusStrip.SizeChanged += delegate
        {
            AlignVersion();
        };
        ShowVersion("");
    }

    private void ShowVersion(string note = "")
    {
        // An empty note gives "v" plus the version. Any other note is appended in full-width
        // parentheses, such as the "確認中" note that CheckUpdate sets while a check is running.
        _statusVersion.Text = ((note == "") ? ("v" + AppInfo.Version) : $"v{AppInfo.Version}（{note}）");
        AlignVersion();
    }

    private void AlignVersion()
    {
        // Returns when called before SetupHelpMenu has created the label.
        if (_statusVersion == null)
        {
            return;
        }
        int value = LogicalToDeviceUnits(4);
        // A trailing full-width closing parenthesis adds half its own width as extra room on the
        // right. Text without a note adds nothing.
        int value2 = (_statusVersion.Text.EndsWith('）') ? (TextRenderer.MeasureText("）", _statusVersion.Font, Size.Empty, TextFormatFlags.NoPadding).Width / 2) : 0);
        int width = TextRenderer.MeasureText(_statusVersion.Text, _statusVersion.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        int width2 = TextRenderer.MeasureText(_statusVersion.Text, _statusVersion.Font).Width;
        // num is half the padding that the default TextRenderer measurement adds over the
        // NoPadding one.
        int num = (width2 - width) / 2;
        // Example with 4 logical px becoming 4 at 96 DPI: unpadded 60, padded 72 (num 6), no
        // parenthesis, right padding 2 gives 60 + 6 + 8 + 0 + 2 = 76.
        int num2 = width + num + value * 2 + value2 + statusStrip.Padding.Right;
        // The width is assigned only when it changes, which avoids an extra layout pass on every
        // resize.
        if (_statusVersion.Width != num2)
        {
            _statusVersion.Width = num2;
        }
    }

    private void CheckUpdateOnStartup()
    {
        // The startup check is skipped when ScreenshotDir is set.
        if (_config.CheckUpdateOnStartup && AppConfig.ScreenshotDir == null)
        {
            CheckUpdate(quiet: true);
        }
    }

    private bool UpdateBlocked
    {
        get
        {
            // Blocked while a fetch or calculation is running (_busy), while odds are being
            // fetched automatically, or while an IPAT purchase is in progress. With no services
            // yet, purchasing does not count as blocking.
            if (!_busy && !IsOddsAutoFetching)
            {
                return _services?.Ipat.IsPurchasing ?? false;
            }
            return true;
        }
    }

    /// <summary>
    /// With quiet set (startup), the outcomes below show no message boxes, except the final update
    /// prompt; they change only the version label. The _checkingUpdate flag keeps two checks from
    /// running at once.
    /// </summary>
    private async void CheckUpdate(bool quiet)
    {
        if (_checkingUpdate)
        {
            if (!quiet)
            {
                MessageBox.Show(this, "更新を確認しています。しばらくお待ちください。", "更新の確認", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }
        if (UpdateBlocked)
        {
            if (!quiet)
            {
                MessageBox.Show(this, "取得・計算か、速報・オッズの自動取得か、馬券の購入の最中は更新を確認できません。\n終わってからもう一度お試しください。", "更新の確認", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }
        ShowVersion("確認中");
        _checkingUpdate = true;
        if (!quiet)
        {
            Cursor = Cursors.WaitCursor;
        }
        string url = _config.UpdateUrl;
        UpdateInfo info;
        try
        {
            // Only the network fetch runs on a worker thread. The code after the await runs back
            // on the form's context.
            info = await Task.Run(delegate
            {
                return Updater.Fetch(url);
            });
        }
        finally
        {
            // The finally block resets the flag even if Fetch throws, and it skips the cursor when
            // the form was closed during the await.
            _checkingUpdate = false;
            if (!quiet && !IsDisposed)
            {
                Cursor = Cursors.Default;
            }
        }
        // The form may have been closed while waiting. In that case nothing more is shown.
        if (IsDisposed)
        {
            return;
        }
        // A null result is treated as a failed check and shown as "確認できず".
        if (info == null)
        {
            ShowVersion("確認できず");
            if (!quiet)
            {
                MessageBox.Show(this, "更新の情報を取得できませんでした。\n\nネットワークの状態を確認してください。", "更新の確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        else if (!Updater.IsNewer(info.Version, AppInfo.Version))
        {
            ShowVersion("最新");
            if (!quiet)
            {
                MessageBox.Show(this, "このバージョンが最新です（" + AppInfo.Version + "）。", "更新の確認", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        else
        {
            ShowVersion(info.Version + " あり");
            // In quiet mode, a version the user already declined stays silent apart from the
            // label. A manual check still offers it.
            if (quiet && info.Version == _config.SkipUpdateVersion)
            {
                return;
            }
            // Checked again because a fetch, auto-fetch or purchase may have started while the
            // check was in progress.
            if (UpdateBlocked)
            {
                if (!quiet)
                {
                    MessageBox.Show(this, "新しいバージョン（" + info.Version + "）があります。\n取得・計算などが終わってから、もう一度 [ヘルプ] - [更新を確認] をクリックしてください。", "更新の確認", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }
            if (!AskUpdate(info, quiet))
            {
                return;
            }
            RunUpdate(info);
        }
    }

    /// <summary>
    /// Returns true only on Yes. The release date and notes are left out when empty.
    /// </summary>
    private bool AskUpdate(UpdateInfo info, bool quiet)
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendLine("新しいバージョンがあります。");
        stringBuilder.AppendLine();
        stringBuilder.AppendLine($"　いまのバージョン: {AppInfo.Version}");
        stringBuilder.AppendLine("　新しいバージョン: " + info.Version + ((info.Released == "") ? "" : ("（" + info.Released + "）")));
        if (info.Notes != "")
        {
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(info.Notes);
        }
        stringBuilder.AppendLine();
        stringBuilder.AppendLine("いま更新しますか？ アプリはいったん終了します。");
        if (MessageBox.Show(this, stringBuilder.ToString(), "更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            return true;
        }
        // Only a startup (quiet) prompt that the user declines records the version as skipped, so
        // a manual check does not suppress later startup prompts.
        if (!quiet)
        {
            return false;
        }
        _config.SkipUpdateVersion = info.Version;
        _config.Save();
        return false;
    }

    private void RunUpdate(UpdateInfo info)
    {
        // The installer is saved in the temp folder under the file-name part of info.Setup, or
        // under a fixed default name when Setup is empty.
        string path = Path.Combine(Path.GetTempPath(), (info.Setup == "") ? "JvMlKeiba-setup.exe" : Path.GetFileName(info.Setup));
        FormProgress dlg;
        using (CancellationTokenSource cancel = new CancellationTokenSource())
        {
            bool flag;
            // The dialog's cancel callback cancels the token passed to Download.
            dlg = FormProgress.Open(this, "更新", "新しいバージョンを取得しています（" + info.Version + "）", delegate
            {
                cancel.Cancel();
            });
            try
            {
                // Download is called directly on this thread. Application.DoEvents in its callback
                // lets the dialog repaint and its cancel action be handled.
                flag = Updater.Download(info, _config.UpdateUrl, path, delegate (long done, long total)
                {
                    // When total is unknown (0 or less), only the downloaded megabytes are shown,
                    // without a total.
                    dlg.Report((total > 0) ? (NumberText.Mb(done, 1) + " / " + NumberText.Mb(total, 1) + " MB") : (NumberText.Mb(done, 1) + " MB"));
                    // Progress is passed in KiB so that byte counts of large files fit the int
                    // parameters.
                    dlg.Report((int)(done / 1024), (int)(total / 1024));
                    Application.DoEvents();
                }, cancel.Token);
            }
            finally
            {
                // The progress dialog is closed and disposed even when Download throws.
                dlg.Close();
                dlg.Dispose();
            }
            if (!flag)
            {
                // After a cancel nothing is shown. Other failures, whether a failed transfer or a
                // mismatched hash, get one shared warning.
                if (!cancel.IsCancellationRequested)
                {
                    MessageBox.Show(this, "更新ファイルを取得できませんでした。\n\n受信に失敗したか、ハッシュが一致しませんでした。\n\nしばらくしてからもう一度お試しください。", "更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            foreach (Form mdiChild in MdiChildren)
            {
                mdiChild.Close();
            }
            // A child that refused to close is still listed, and the update stops before the
            // installer starts.
            if (MdiChildren.Any())
            {
                MessageBox.Show(this, "閉じられなかった画面があるので、更新を中止しました。\n画面を閉じてから、[ヘルプ] - [更新を確認] でもう一度更新してください。", "更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                Updater.RunSetup(path);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                MessageBox.Show(this, "インストーラーを起動できませんでした。\n\n" + ex.Message, "更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The application closes only after the installer has started.
            Close();
        }
    }

    public event Action<JvMlKeiba.Domain.RaceCode> UmaMarkChanged;
    public event Action<JvMlKeiba.Domain.RaceCode> RaceCommentChanged;

    /// <summary>
    /// Saves the mark, then raises UmaMarkChanged so that open views refresh for that race.
    /// </summary>
    public void SaveUmaMark(JvMlKeiba.Domain.RaceCode raceCode, string umaCode, string mark)
    {
        _services.UmaMark.Save(raceCode, umaCode, mark);
        UmaMarkChanged?.Invoke(raceCode);
    }

    // 再保存しない予想印の変更を、開いている分析表示へ反映する。
    public void NotifyUmaMarksChanged(JvMlKeiba.Domain.RaceCode raceCode)
    {
        UmaMarkChanged?.Invoke(raceCode);
    }

    // 画面に依存しないレースメモ保存と、開いている画面への変更通知を行う。
    public void SaveRaceComment(JvMlKeiba.Domain.RaceCode raceCode, string mark, string comment)
    {
        // The comment is saved before the event is raised, so handlers read the saved value.
        _services.RaceComment.Save(raceCode, mark, comment);
        RaceCommentChanged?.Invoke(raceCode);
        SetStatus($"{raceCode.ToDisplayWithDate()} のレースメモを保存しました");
    }

    public RaceAutoMarkResult AutoMarkRaces(string raceDate)
    {
        // Applies the configured auto-mark rule to every race on the given date.
        RaceAutoMarkResult result = _services.RaceAutoMark.SaveByRaceDate(raceDate, _config.RaceAutoMarkRule);
        foreach (JvMlKeiba.Domain.RaceCode raceCode in result.Marked)
        {
            RaceCommentChanged?.Invoke(raceCode);
        }
        // The total is the sum of the three result groups. For example, 3 marked, 2 kept and 7
        // eligible give 12 races, of which 3 are reported as set to 除外.
        int totalCount = result.Marked.Count + result.KeptCount + result.EligibleCount;
        SetStatus(result.Marked.Count > 0
            ? $"{totalCount}レースのうち{result.Marked.Count}レースを検討除外に設定しました。"
            : $"{totalCount}レースのうち検討除外に設定するレースはありません。");
        return result;
    }

    /// <summary>
    /// Creates a toolbar button that acts as a proxy for a menu item. A click performs the menu
    /// click, and Enabled follows the menu.
    /// </summary>
    private static ToolStripButton MenuButton(string text, ToolStripMenuItem menu, Image image)
    {
        ToolStripButton button = new(text, image)
        {
            DisplayStyle = image != null ? ToolStripItemDisplayStyle.ImageAndText : ToolStripItemDisplayStyle.Text,
            ToolTipText = System.Text.RegularExpressions.Regex.Replace(menu.Text, "\\(&.\\)|\\.\\.\\.", ""),
            Enabled = menu.Enabled
        };
        button.Click += delegate { menu.PerformClick(); };
        EventHandler sync = (_, _) => { button.Enabled = menu.Enabled; };
        menu.EnabledChanged += sync;
        // Unhooks the handler when the button is disposed, so the menu keeps no reference to the
        // disposed button.
        button.Disposed += delegate { menu.EnabledChanged -= sync; };
        return button;
    }

    /// <summary>
    /// Builds the 差分取得 proxy button for the update menu, sized by the given icon size. The other
    /// three factories below follow the same pattern for their menus.
    /// </summary>
    internal ToolStripButton UpdateButton(int size)
    {
        return MenuButton("差分取得", menuUpdate, ToolIcons.Fetch(size));
    }

    internal ToolStripButton SetupButton(int size)
    {
        return MenuButton("セットアップ...", menuSetup, ToolIcons.Setup(size));
    }

    internal ToolStripButton BacktestButton(int size)
    {
        return MenuButton("予測の集計", menuBacktest, ToolIcons.Backtest(size));
    }

    internal ToolStripButton FeatureDictionaryButton(int size)
    {
        return MenuButton("特徴量辞書", menuFeatureDictionary, ToolIcons.FeatureDictionary(size));
    }

    private void SetupToolBar()
    {
        _toolBar = ToolBars.Create(this);
        int size = ToolBars.IconSize(_toolBar);
        // Each tuple whose menu is null becomes a separator.
        foreach ((string Text, ToolStripMenuItem Menu, Image Image) item in new (string, ToolStripMenuItem, Image)[]
        {
            ("レース", menuRaceList, ToolIcons.RaceList(size)),
            ("成績", menuKaisaiList, ToolIcons.Seiseki(size)),
            ("レース検索", menuRaceSearch, ToolIcons.RaceSearch(size)),
            ("レース馬検索", menuRaceUmaSearch, ToolIcons.RaceUmaSearch(size)),
            ("馬検索", menuUmaSearch, ToolIcons.UmaSearch(size)),
            ("騎手", _menuKishuMasterList, ToolIcons.KishuList(size)),
            ("調教師", _menuChokyoshiMasterList, ToolIcons.ChokyoshiList(size)),
            ("馬券の収支", menuBakenSummary, ToolIcons.Baken(size)),
            (null, null, null),
            ("差分取得", menuUpdate, ToolIcons.Fetch(size)),
            (null, null, null),
            ("オプション", menuOptions, ToolIcons.Settings(size))
        })
        {
            _toolBar.Items.Add((item.Menu != null) ? MenuButton(item.Text, item.Menu, item.Image) : (ToolStripItem)new ToolStripSeparator());
        }
        Controls.Add(_toolBar);
        if (MainMenuStrip != null)
        {
            // In WinForms, a lower child index docks later. Placing the toolbar just before the
            // menu strip therefore docks it below the menu, and each MdiWindowBar is placed just
            // before the toolbar (clamped at 0) so it docks below that.
            Controls.SetChildIndex(_toolBar, Controls.GetChildIndex(MainMenuStrip) - 1);
            foreach (MdiWindowBar item2 in Controls.OfType<MdiWindowBar>().ToList())
            {
                Controls.SetChildIndex(item2, (Controls.GetChildIndex(_toolBar) - 1 < 0) ? 0 : (Controls.GetChildIndex(_toolBar) - 1));
            }
        }
    }

    public event Action ComputedChanged;

    public void NotifyComputedChanged()
    {
        RaiseComputedChanged();
    }

    private void RaiseComputedChanged()
    {
        // The status cache is cleared before the event, so handlers that query status see
        // recalculated values.
        _services?.RaceDayWork?.ClearStatusCache();
        ComputedChanged?.Invoke();
    }

    private void MenuWorkStatus_Click(object sender, EventArgs e)
    {
        // Only one work-status window is kept. An existing one is brought to the front.
        FormWorkStatus existing = MdiChildren.OfType<FormWorkStatus>().FirstOrDefault();
        if (existing != null)
        {
            existing.Activate();
            return;
        }
        ShowChild(() => new FormWorkStatus(this), "作業の状況");
    }

    private void MenuWorkBefore_Click(object sender, EventArgs e)
    {
        // Both work menus share PickAndRun and differ only in the phase they pass.
        PickAndRun(WorkPhase.Before);
    }

    private void MenuWorkAfter_Click(object sender, EventArgs e)
    {
        PickAndRun(WorkPhase.After);
    }
}
