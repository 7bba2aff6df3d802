/*
 * Runs the user-defined tab feature of the entries window end to end through the main form. It
 * opens the entries window for one race, builds a tab in the edit dialog, and checks what is saved
 * and how the grid shows it; then it edits, exports and reimports, fills up to the limit of ten
 * tabs, and deletes the test tabs again. Each dialog step is stored in
 * FormEntriesUserTab.ShownForTest, wrapped by Guard, just before the menu click that opens the
 * dialog. Message and confirm prompts are sent to a local list that the checks search. All results
 * go into shared pass and fail counters through Check, and the finally block restores the config
 * and the hooks.
 */
using System.Windows.Forms;
using JvMlKeiba.Domain;
using JvMlKeiba.Store;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Domain.Yosou;

namespace JvMlKeiba.App;

/// <summary>ユーザー定義タブの追加・削除・保存・読み込む・オプションの自己テスト。</summary>
internal static class UserTabSelfTest
{
    /// <summary>
    /// Win32 message and virtual-key codes, used to send keystrokes straight to native windows (the
    /// combo's edit box and the grid).
    /// </summary>
    private const int WmKeyDown = 0x0100;
    private const int VkReturn = 0x0D;
    private const int WmChar = 0x0102;
    private const int VkDown = 0x28;
    private const int VkEscape = 0x1B;
    /// <summary>
    /// Check and Guard log through this. The default throws lines away, and Run replaces it for the
    /// length of the run.
    /// </summary>
    private static Action<string> _log = _ => { };
    /// <summary>
    /// Counters shared by every check in one Run. They are reset at the start of Run and reported
    /// in finally.
    /// </summary>
    private static int _pass, _fail;

    /// <summary>
    /// SendMessage and SendMessageW are declared with the same signature. Both deliver the message
    /// synchronously, so its effect is visible once DoEvents has run.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Unicode marshalling, so the class name string is passed as UTF-16.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string? title);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessageW(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>キーの入力と同じに打つ（WM_CHAR）。</summary>
    private static void Type(ComboBox box, string text)
    {
        // The text of a drop-down ComboBox lives in a child native window of class Edit, so keys
        // go to that child rather than to the combo.
        var edit = FindWindowEx(box.Handle, IntPtr.Zero, "Edit", null);
        // One WM_CHAR per UTF-16 unit, with DoEvents after each, so the combo's filtering runs
        // after every key, as with real typing; Japanese text works the same way.
        foreach (var c in text) { SendMessageW(edit, WmChar, (IntPtr)c, IntPtr.Zero); Application.DoEvents(); }
    }
    private static void Key(ComboBox box, int vk)
    {
        // Same Edit lookup as Type. It sends only WM_KEYDOWN, which is enough for navigation keys
        // such as Down, Return and Escape.
        var edit = FindWindowEx(box.Handle, IntPtr.Zero, "Edit", null);
        SendMessage(edit, WmKeyDown, (IntPtr)vk, IntPtr.Zero);
        Application.DoEvents();
    }
    private static void Check(bool ok, string what)
    {
        // Each call adds to exactly one counter. Guard and Run add failures for exceptions without
        // going through Check.
        if (ok) _pass++; else _fail++;
        _log($"  {(ok ? "PASS" : "FAIL")} {what}");
    }

    /// <summary>ダイアログを自動では作らないテストで、中の作業が壊れたときに例外をテストに出す。</summary>
    private static Action<FormEntriesUserTab> Guard(Action<FormEntriesUserTab> body) =>
        d =>
        {
            // An exception inside the dialog step counts as one failure and is logged.
            try { body(d); }
            catch (Exception e)
            {
                _fail++;
                _log($"  FAIL ダイアログの中で例外: {e.GetType().Name} {e.Message}");
                // Setting DialogResult closes a modal dialog, so the menu click that opened it
                // returns and the test goes on.
                d.DialogResult = DialogResult.Cancel;
            }
        };

    public static void Run(FormMain main, RaceCode raceCode, string dir, Action<string> log)
    {
        // Every logged line is also appended to this file, so the lines written so far stay there
        // if the run stops part way.
        var progress = Path.Combine(dir, "selftest.txt");
        void Log(string line)
        {
            log(line);
            File.AppendAllText(progress, line + Environment.NewLine);
        }
        // From here on, Check and Guard write both to the caller's log and to the file.
        _log = Log;
        _pass = _fail = 0;
        var messages = new List<string>();
        // Prompts are collected instead of shown. Each scenario clears the list first and then
        // looks for the expected text.
        UiPrompt.MessageForTest = (text, _) => messages.Add(text);
        var confirmAnswer = true;
        // Saved here, set to false for the run, and restored in finally.
        var singleWindow = AppConfig.Instance.SingleWindowPerKind;
        AppConfig.Instance.SingleWindowPerKind = false;
        // The lambda reads confirmAnswer when it is called, so changing the local (as around the
        // import below) changes the answer the next confirm gets.
        UiPrompt.ConfirmForTest = (text, _) => { messages.Add(text); return confirmAnswer; };
        try
        {
            Log("ユーザー定義タブの自己テスト");
            // The starting count and first tab name are kept: the count is checked again at the
            // end, and the name picks the tab used for the edit test.
            var before = EntriesUserTabs.All.Count;
            var firstName = EntriesUserTabs.All.FirstOrDefault()?.Name;

            main.ShowEntries(raceCode);
            var form = main.ActiveMdiChild as FormEntries;
            Check(form != null, "出馬表が開く");
            // Returning here still runs finally, so the hooks are reset and the totals are logged.
            if (form == null) return;

            // 開いたときは、帯の(左から)先頭のタブを選んでいる。
            var (firstTab, firstStrip) = form.TabsForTest;
            Check(firstTab == firstStrip,
                $"開いたときは帯の先頭のタブ（選択 {firstTab}・先頭 {firstStrip}）");

            // 個数の上限まではメニューが押せる。
            var menu = form.ViewMenuItemForTest("ユーザー定義タブを追加...");
            // The menu should be enabled only when fewer than 10 tabs exist; for example, with
            // before = 9 it is expected enabled, and with 10 disabled.
            Check(menu != null && menu.Enabled == (before < 10),
                $"「ユーザー定義タブを追加...」が押せる（今 {before} 個）");

            // 作る: 基本情報のグループから始まる。
            FormEntriesUserTab.ShownForTest = Guard(d =>
            {
                // This step runs when the dialog opens from the menu click below. The checks refer
                // to nodes by position, so each step relies on the ones before it; after three
                // additions the groups are basic, preset, past runs, feature.
                var tree = d.RightTreeForTest;
                Check(tree.Nodes.Count == 1 && tree.Nodes[0].Nodes.Count == 20,
                    "追加のダイアログは基本情報のグループ（20列）から始まる");

                d.NameBoxForTest.Text = "テストA";
                // 左の候補を絞り込んで、入れる。
                d.FilterForTest("レース前の力");
                Check(d.SelectLeftForTest(n => FormEntriesUserTab.LeftTagForTest(n) == "preset:RI:レース前の力"),
                    "左を絞り込んで RI のレース前の力を選ぶ");
                Check(d.ClickForTest("追加 >"), "「追加 >」を押す");
                // The ▶ mark on the second group is later saved as ScrollFrom on Groups[1].
                Check(tree.Nodes.Count == 2 && tree.Nodes[1].Text.StartsWith("▶", StringComparison.Ordinal),
                    "プリセットのグループが入り、2つ目なので「ここからスクロール」が付く");

                // 過去走のグループを入れる。
                d.FilterForTest("通過順");
                Check(d.SelectLeftForTest(n => FormEntriesUserTab.LeftTagForTest(n) == "preset:通過順:past"),
                    "通過順の過去走を選ぶ");
                d.ClickForTest("追加 >");
                // Adding a past-run group selects it and checks runs 1 to 3.
                Check(tree.Nodes.Count == 3 && tree.SelectedNode == tree.Nodes[2] && d.RunsForTest.CheckedIndices.Count == 3,
                    "過去走のグループが入り、回は1〜3走前");

                // 右で回をはずすと、グループの見出しに範囲が現れる。
                d.RunsForTest.SetItemChecked(2, false);
                Application.DoEvents();
                // Unchecking index 2 leaves runs 1 and 2; the same range is expected in the saved
                // PastRuns below.
                Check(tree.Nodes[2].Text.Contains("1走前〜2走前"), "3走前を外すと「1走前〜2走前」");

                // 過去走のグループに入れられない項目は、新しいグループに入る。
                d.FilterForTest("レーティング（偏差値）");
                Check(d.SelectLeftForTest(n => FormEntriesUserTab.LeftTagForTest(n) == "feature:current_pre_race_rating_hensachi"),
                    "特徴量のレーティング（偏差値）を選ぶ");
                d.ClickForTest("追加 >");
                // The feature item cannot join the past-run group, so it opens a fourth group
                // holding one item.
                Check(tree.Nodes.Count == 4 && tree.Nodes[3].Nodes.Count == 1,
                    "過去走のグループには入れられないので、新しいグループに入る");

                // グループを名前をつけて、線も引く。
                tree.SelectedNode = tree.Nodes[3];
                d.PropertyBoxForTest.Text = "能力";
                d.LeftLineBoxForTest.Checked = true;
                // The group heading shows the ┃ line mark followed by the name.
                Check(tree.Nodes[3].Text.StartsWith("┃能力", StringComparison.Ordinal),
                    "グループの名前と左端の線（┃）");
                // 見出しは項目につけられる。
                tree.SelectedNode = tree.Nodes[3].Nodes[0];
                d.PropertyBoxForTest.Text = "RA偏";
                Check(tree.Nodes[3].Nodes[0].Text.StartsWith("RA偏", StringComparison.Ordinal),
                    "項目の見出しを付け直す");
                // 同じ項目を、また入れられる。
                d.ClickForTest("追加 >");
                // The selected node is still the item, so adding again puts a copy in the same
                // group.
                Check(tree.Nodes[3].Nodes.Count == 2, "同じ項目をもう一度入れられる");
                tree.SelectedNode = tree.Nodes[3];
                // Moving group 3 up swaps it with the past-run group, giving basic, preset, 能力,
                // past runs; the saved group indexes below depend on this order.
                d.ClickForTest("上へ");
                Check(tree.Nodes[2].Text.StartsWith("┃能力", StringComparison.Ordinal),
                    "「上へ」でグループを動かす");
                d.ClickForTest("グループを追加");
                // The fifth group is empty and is expected to be dropped on OK, which is why four
                // groups are saved.
                Check(tree.Nodes.Count == 5 && d.PastRunBoxForTest.Enabled,
                    "「グループを追加」で空のグループ（過去走の印を付けられる）");
                // ドラッグで動かす、切り取って貼り付ける。
                var fixedNodes = tree.Nodes[0];
                // The texts of the first two basic items are kept so each move can be checked and
                // then undone; the basic group ends unchanged.
                var firstItem = fixedNodes.Nodes[0].Text;
                var second = fixedNodes.Nodes[1].Text;
                Check(d.DropForTest(fixedNodes.Nodes[0], fixedNodes.Nodes[1], dropAfter: true)
                      && fixedNodes.Nodes[0].Text == second && fixedNodes.Nodes[1].Text == firstItem,
                    "ドラッグで項目を後ろへ（同じグループの中）");
                d.DropForTest(fixedNodes.Nodes[1], fixedNodes.Nodes[0], dropAfter: false);
                Check(fixedNodes.Nodes[0].Text == firstItem && fixedNodes.Nodes[1].Text == second,
                    "ドラッグで項目を前へ戻す");
                // 項目をグループをまたいで動かす（グループの終わりへ足す）。
                var a0 = tree.Nodes[1];
                // a0 is the preset group and a1 the 能力 group. Dropping an item on a group node
                // appends it; dropping it before a1's first item puts it back.
                var a1 = tree.Nodes[2];
                var a0Count = a0.Nodes.Count;
                var moved = a1.Nodes[0];
                Check(d.DropForTest(moved, a0, dropAfter: false)
                      && a0.Nodes.Count == a0Count + 1 && a0.Nodes[a0Count] == moved,
                    "ドラッグで項目を別のグループの最後へ");
                d.DropForTest(moved, a1.Nodes[0], dropAfter: false);
                Check(a1.Nodes[0] == moved && a0.Nodes.Count == a0Count, "ドラッグで元のグループへ戻す");
                // 過去走のグループの項目は、別に移れない。
                var pastGroup = tree.Nodes.Cast<TreeNode>().First(n => n.Text.Contains("過去走", StringComparison.Ordinal));
                // A refused drop returns false, and the tree is expected to stay as it was.
                Check(!d.DropForTest(pastGroup.Nodes[0], fixedNodes.Nodes[0], dropAfter: false),
                    "過去走のグループの項目は過去走でないグループへ動かせない");
                // グループを動かす（前へ）。
                Check(d.DropForTest(a1, a0, dropAfter: false) && tree.Nodes[1] == a1, "ドラッグでグループを前へ");
                d.DropForTest(a1, a0, dropAfter: true);
                Check(tree.Nodes[1] == a0 && tree.Nodes[2] == a1, "ドラッグでグループを後ろへ戻す");
                // Done twice, this swaps the first two basic items and then swaps them back.
                d.CutPasteForTest(fixedNodes.Nodes[0], fixedNodes.Nodes[1]);
                Check(fixedNodes.Nodes[0].Text == second && fixedNodes.Nodes[1].Text == firstItem,
                    "切り取りと貼り付けで項目を後ろへ");
                d.CutPasteForTest(fixedNodes.Nodes[0], fixedNodes.Nodes[1]);
                Check(fixedNodes.Nodes[0].Text == firstItem && fixedNodes.Nodes[1].Text == second,
                    "切り取りと貼り付けで戻す");
                d.ClickForTest("OK");
            });
            // If the menu item is not found, no dialog opens and the checks below fail.
            menu?.PerformClick();

            var addedTab = EntriesUserTabs.All.FirstOrDefault(t => t.Name == "テストA");
            Check(addedTab != null, "OK で「テストA」が足される");
            if (addedTab != null)
            {
                // Saved group indexes follow the tree order built above: 0 basic, 1 preset, 2 能力,
                // 3 past runs.
                Check(addedTab.Groups.Count == 4, $"空のグループは捨てる（グループ {addedTab.Groups.Count}）");
                Check(addedTab.Groups[1].ScrollFrom && addedTab.Groups[2].LeftLine
                      && addedTab.Groups[2].Name == "能力" && addedTab.Groups[2].Items[0].Label == "RA偏",
                    "固定の境目・左端の線・グループの名前・見出しが保存される");
                Check(addedTab.Groups[3].PastRuns?.SequenceEqual(new[] { 1, 2 }) == true,
                    "過去走の回が保存される");
            }
            (firstTab, _) = form.TabsForTest;
            // After OK the new tab is expected to be selected and placed last on the strip.
            Check(firstTab == "テストA", "足したタブを選ぶ");
            Check(form.StripTabsForTest().LastOrDefault() == "テストA",
                $"足したタブは帯の最後（{string.Join("・", form.StripTabsForTest().TakeLast(3))}）");

            // 足したタブのグリッドを確かめる。
            var userTab = form.TabForTest("テストA");
            // TabForTest gives a nullable pair of grid and value, so these grid checks run only
            // when the tab is found.
            if (userTab != null)
            {
                var (userTabGrid, userTabValue) = userTab.Value;
                // Twenty fixed columns means the scroll marker on group 1 left the whole basic
                // group fixed.
                Check(userTabGrid.FixedCols == 20, $"基本情報（20列）を左に固定（{userTabGrid.FixedCols}）");
                // The delegates are optional; when one is absent, ?.Invoke gives null, so the
                // check fails instead of throwing.
                Check(userTabValue.TabIsMark?.Invoke(0, 2) == true && userTabValue.TabIsUmaName?.Invoke(0, 3) == true,
                    "印の列・馬名の列として扱う（押すと印・右ボタンで馬のメニュー）");

                // 開いたほかの画面を閉じて、出馬表に戻る。
                void CloseOtherEntries()
                {
                    // Closes every MDI child except the entries form and activates the entries
                    // form again, so the next check counts windows from the entries form alone.
                    foreach (var c in main.MdiChildren.Where(c => c != (System.Windows.Forms.Form)form!)) c.Close();
                    form!.Activate();
                }

                // 騎手の列で Enter を押すと、騎手の画面が開く。
                var rows = userTabGrid.ToRows(true);
                // Row 1 of ToRows holds the column headings, which are used to find columns by
                // text. IndexOf gives -1 when a heading is missing.
                var names = rows[1];
                var jockeyCol = Array.IndexOf(names, "騎手");
                var open = main.MdiChildren.Length;
                userTabGrid.Focus();
                // Selects the first data row (index FixedRows) in the jockey column.
                userTabGrid.SelectAt(jockeyCol, userTabGrid.FixedRows);
                // 13 is the same value as VkReturn. The key is sent to the grid window itself.
                SendMessage(userTabGrid.Handle, WmKeyDown, (IntPtr)13, IntPtr.Zero);
                Application.DoEvents();
                var jockeyForm = main.MdiChildren.LastOrDefault(c => !ReferenceEquals(c, form));
                // Passes if any window was added, whatever its type.
                Check(main.MdiChildren.Length > open, $"騎手の列で開くと騎手の画面（{jockeyForm?.GetType().Name}）");
                CloseOtherEntries();

                // 過去走の列を押す: その走の出馬表を開く。
                var fin4 = Array.IndexOf(names, "4C");
                // Finds the first data row with a non-empty 4C cell. Math.Max keeps the count at
                // zero or above, and -1 is the default; when 4C is missing the predicate is always
                // false, so the result is -1.
                var finDataRow = Enumerable.Range(userTabGrid.FixedRows, Math.Max(0, rows.Length - userTabGrid.FixedRows))
                    .FirstOrDefault(r => fin4 >= 0 && !string.IsNullOrEmpty(rows[r][fin4]), -1);
                if (finDataRow < 0)
                {
                    // A SKIP is logged but is counted as neither a pass nor a failure.
                    _log("  SKIP 過去走の列で開くとその走の出馬表（4C に値のある馬がいないので確かめられない）");
                }
                else
                {
                    userTabGrid.Focus();
                    userTabGrid.SelectAt(fin4, finDataRow);
                    SendMessage(userTabGrid.Handle, WmKeyDown, (IntPtr)13, IntPtr.Zero);
                    Application.DoEvents();
                    var pastForm = main.MdiChildren.OfType<FormEntries>().FirstOrDefault(f => f != form);
                    // Passes only if another entries form opened for a race code other than the
                    // one under test.
                    Check(pastForm is { RaceCode: var rcode } && rcode.Value != raceCode.Value,
                        $"過去走の列で開くとその走の出馬表（{pastForm?.RaceCode.ToDisplay()}）");
                    CloseOtherEntries();
                }
                // Selects テストA again so the next menu actions start from it.
                form.SelectTabByTextForTest("テストA");
            }

            // 馬番・馬名が無いと注意が出て、キャンセルなら足さない。
            messages.Clear();
            FormEntriesUserTab.ShownForTest = Guard(d =>
            {
                d.NameBoxForTest.Text = "テストX";
                // Deleting node 0 removes the basic group, so the tab has neither 馬番 nor 馬名. OK
                // should warn and leave the dialog open.
                d.RightTreeForTest.SelectedNode = d.RightTreeForTest.Nodes[0];
                d.ClickForTest("削除");
                d.FilterForTest("レース前の力");
                d.SelectLeftForTest(n => FormEntriesUserTab.LeftTagForTest(n) == "preset:RI:レース前の力");
                d.ClickForTest("追加 >");
                d.ClickForTest("OK");
                Check(messages.Any(m => m.Contains("馬番と馬名")), "馬番・馬名が無いと OK で注意が出る");
                Check(d.Visible && d.DialogResult != DialogResult.OK, "注意のあとダイアログは閉じない");
                d.ClickForTest("キャンセル");
            });
            form.ViewMenuItemForTest("ユーザー定義タブを追加...")?.PerformClick();
            // The dialog was cancelled, so no tab named テストX may exist.
            Check(EntriesUserTabs.All.All(t => t.Name != "テストX"), "キャンセルなら足さない");

            // 上限まで足す。
            for (var step = 0; EntriesUserTabs.All.Count < 10 && step < 10; step++)
            {
                // Stops at 10 tabs, or after 10 tries if adding fails. Each name uses the current
                // count, so the names differ; with 3 tabs, for example, it is テストB3.
                FormEntriesUserTab.ShownForTest = Guard(d =>
                {
                    d.NameBoxForTest.Text = "テストB" + EntriesUserTabs.All.Count;
                    d.ClickForTest("OK");
                });
                form.ViewMenuItemForTest("ユーザー定義タブを追加...")?.PerformClick();
            }
            Check(form.ViewMenuItemForTest("ユーザー定義タブを追加...")?.Enabled == false,
                "上限まであると「ユーザー定義タブを追加...」が押せない");

            messages.Clear();
            form.SelectTabByTextForTest("テストA");
            FormEntriesUserTab.ShownForTest = Guard(d =>
            {
                d.NameBoxForTest.Text = "サマリー";
                d.ClickForTest("OK");
                // The check expects サマリー to collide with an existing tab's name.
                Check(messages.Any(m => m.Contains("すでにあります")), "ほかのタブと同じ名前だと注意が出る");
                d.ClickForTest("キャンセル");
            });
            form.ViewMenuItemForTest("このタブを編集...")?.PerformClick();

            // 編集する: 選んでから開き、編集中のタブの設定から始まる。
            var editTarget = firstName ?? "テストA";
            // Edits the first tab that existed before the test, or テストA if there were none. Its
            // JSON from before and after an unchanged OK is compared as strings.
            form.SelectTabByTextForTest(editTarget);
            var before2 = EntriesUserTabFile.ToJson([EntriesUserTabs.All.First(t => t.Name == editTarget)]);
            FormEntriesUserTab.ShownForTest = Guard(d => d.ClickForTest("OK"));
            Check(form.ViewMenuItemForTest("このタブを編集...")?.Available == true,
                "ユーザー定義タブでは「このタブを編集...」が出る");
            form.ViewMenuItemForTest("このタブを編集...")?.PerformClick();
            var after2 = EntriesUserTabFile.ToJson([EntriesUserTabs.All.First(t => t.Name == editTarget)]);
            Check(before2 == after2, $"「{editTarget}」を変えずに OK なら設定は同じ");

            // 書き出して、空の一覧から読み込む: 同じ設定になる。
            var filePath = Path.Combine(dir, "selftest_user_tab.json");
            form.SelectTabByTextForTest("テストA");
            FormEntriesUserTab.ShownForTest = Guard(d =>
            {
                // The dialog's current settings are serialized before and after the file round
                // trip, and the two strings must match.
                var before3 = EntriesUserTabFile.ToJson([d.BuildForTest()]);
                d.RoundTripForShot(filePath);
                Check(EntriesUserTabFile.ToJson([d.BuildForTest()]) == before3,
                    "書き出して空にしてから読み込むと同じ中身");

                // グループを消してから置き換えで読み込み、確認でキャンセルすると変わらない。
                d.RightTreeForTest.SelectedNode = d.RightTreeForTest.Nodes[0];
                // Removes a group so the import would make a visible change. The confirm answer is
                // false only for this import and set back to true at once, so the delete confirms
                // later still accept.
                d.ClickForTest("削除");
                var before4 = EntriesUserTabFile.ToJson([d.BuildForTest()]);
                confirmAnswer = false;
                d.ImportForTest(filePath, confirm: true);
                confirmAnswer = true;
                Check(EntriesUserTabFile.ToJson([d.BuildForTest()]) == before4, "置き換えの確認でキャンセルなら変わらない");
                d.ClickForTest("キャンセル");
            });
            form.ViewMenuItemForTest("このタブを編集...")?.PerformClick();

            // 設定の「表示」の一覧にもユーザー定義タブが出る。
            var config = AppConfig.Instance;
            // Built from the current config, with an empty hidden-tab list when none is set.
            var page = new EntriesOptionsPage(form!, config.HiddenEntriesTabs ?? [], config.EntriesTabOrder, currentRowLine: false, umarenJiku: false);
            Check(page.ShownLabelsForTest.Contains("テストA（ユーザー定義）"), "オプションの一覧に「テストA（ユーザー定義）」");

            // RI に隠した列（±）は、開き直しても隠れている。
            var riColGroup = FormEntries.RiColumnGroups(JvMlKeiba.Domain.Ri.RiKind.Ri)[0];
            // The key has the form entries_tab_ plus the RI tab id, and each entry is
            // "group/column". The check below expects this column to be the one headed ±.
            var riTabKey = "entries_tab_" + FormEntries.RiTabId(JvMlKeiba.Domain.Ri.RiKind.Ri);
            config.HiddenColumns[riTabKey] = [riColGroup.Id + "/" + riColGroup.ColumnIds[1]];
            // Closing and reopening the form tests that the hidden column is applied when the tab
            // is built.
            form!.Close();
            main.ShowEntries(raceCode);
            form = main.ActiveMdiChild as FormEntries;
            if (form?.TabForTest("RI") is { } riTab)
            {
                var riNames = riTab.Item1.ToRows(true)[1];
                Check(!riNames.Contains("±") && riNames.Contains("力"),
                    "隠した列（RI の ±）は開き直しても隠れている（ほかの列はそのまま）");
            }
            // Removes the key so the test leaves the config without the hidden column.
            config.HiddenColumns.Remove(riTabKey);

            // テストで足したタブを消す。
            foreach (var name in EntriesUserTabs.All.Where(t => t.Name.StartsWith("テスト", StringComparison.Ordinal)).Select(t => t.Name).ToList())
            {
                // Names are copied with ToList before the loop, because each delete changes All.
                // Each delete should show a confirm and then select the strip's first tab.
                form.SelectTabByTextForTest(name);
                messages.Clear();
                form.ViewMenuItemForTest("このタブを削除")?.PerformClick();
                Check(messages.Any(m => m.Contains("削除しますか")) && EntriesUserTabs.All.All(t => t.Name != name),
                    $"「{name}」を確かめてから削除");
                var (current, onStrip) = form.TabsForTest;
                Check(current == onStrip, "削除したら帯の先頭のタブへ");
            }
            // Compares with the count taken at the start.
            Check(EntriesUserTabs.All.Count == before, $"元の数に戻る（{EntriesUserTabs.All.Count}）");

            CheckItemFilter();
        }
        catch (Exception e)
        {
            // An exception outside a dialog step counts as one failure and ends the remaining
            // checks.
            _fail++;
            _log($"  FAIL 例外: {e}");
        }
        finally
        {
            // Restores the config value and clears all test hooks, even after a failure or an
            // early return.
            AppConfig.Instance.SingleWindowPerKind = singleWindow;
            FormEntriesUserTab.ShownForTest = null;
            UiPrompt.MessageForTest = null;
            UiPrompt.ConfirmForTest = null;
            _log($"自己テスト: PASS {_pass}・FAIL {_fail}");
        }
    }

    /// <summary>条件を作る画面の項目の欄が、キー入力で絞り込むか。</summary>
    private static void CheckItemFilter()
    {
        // A separate host window. Show is called so the controls have native handles before
        // messages are sent to them.
        using var host = new Form { Width = 900, Height = 500, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false };
        var editor = new ConditionGroupEditor { Dock = DockStyle.Fill };
        host.Controls.Add(editor);
        var group = new ConditionGroup();
        var cond = new LogicCondition { Item = "ninki" };
        group.Conditions.Add(cond);
        host.Show();
        // A single Uma condition whose item is ninki, selected so the item box is loaded with the
        // full list.
        editor.SetGroup(group, LogicItemKind.Uma);
        editor.SelectConditionForTest(cond);

        var box = editor.ItemBoxForTest;
        // Size of the full list, compared with after filtering and after reopening.
        var all = box.Items.Count;
        box.Focus();
        // SelectAll makes the first typed character replace the current text.
        box.SelectAll();
        Type(box, "num_of");
        Check(box.Text == "num_of", "項目の欄: 打った文字が残る（" + box.Text + "）");
        // Filtering should keep at least one item, fewer than the full list, and only items
        // containing the typed text.
        Check(box.Items.Count > 0 && box.Items.Count < all
              && box.Items.Cast<string>().All(t => t.Contains("num_of", StringComparison.Ordinal)),
            $"項目の欄: キーの途中で一致する項目に絞り込む（{all} → {box.Items.Count}）");
        // ドロップダウンから選ぶと、その項目になる。
        Key(box, VkDown);
        // Down then Return picks an entry from the filtered list; the check only needs it to
        // contain num_of.
        Key(box, VkReturn);
        Check(cond.Item.Contains("num_of", StringComparison.Ordinal), "項目の欄: 絞り込んだ一覧から選ぶと条件の項目になる（" + cond.Item + "）");
        // 日本語の途中でも一致する。
        box.SelectAll();
        // Typing replaces the text again, now with Japanese, to match part of a Japanese name.
        Type(box, "出走数");
        Check(box.Items.Count > 0 && box.Items.Cast<string>().All(t => t.Contains("出走数", StringComparison.Ordinal)),
            $"項目の欄: 日本語名の途中で一致する（{box.Items.Count} 件）");
        // Esc で一覧を閉じて、開き直したときは全部に戻っている。
        Key(box, VkEscape);
        // After Escape, selecting the condition again should restore the full list.
        editor.SelectConditionForTest(cond);
        Check(box.Items.Count == all, "項目の欄: 別の条件を開くと全部の項目に戻る");

        // Closing the host ends this check; the using statement disposes it as well.
        host.Close();
    }
}
