/*
 * Builds the entries window's jockey-history, estimated-lap and mining tabs, plus the race comment
 * bar that sits under the header. Static column-group factories describe each tab's columns,
 * Add*Tab wraps them in an EntriesTab with a cell-text callback, and Reload* methods refresh
 * headings, visibility and data from the current race, _entries and _main.Services. The comment
 * bar saves through _main and listens to _main's mark and comment change events, detaching them
 * when the form closes. The mining cells read _mining, which ReloadMiningTab must fill before the
 * grid draws.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>出馬表ウィンドウ（騎手履歴・推定ラップ・マイニングのタブ、レースコメント欄、印の編集）。</summary>
public partial class FormEntries : Form, IPreparedChild, IUmaMarkEditor, IUmaMenuHost {
    /// <summary>騎手履歴タブの列グループ（1走前～10走前の騎手と騎手ランク）。</summary>
    internal static EntriesColumnGroup[] KishuRirekiColumnGroups() {
        // One group per past run, each with a jockey-name column (item 0) and a rank column (item
        // 1); group i shows the run i + 1 back.
        EntriesColumnGroup[] groups = new EntriesColumnGroup[PastCount];
        for (int i = 0; i < PastCount; i++) {
            groups[i] = new EntriesColumnGroup(
                $"{i + 1}走前",
                new[] {
                    new GridColumn("騎手", ColWidth.Full(4), HorizontalAlignment.Left),
                    new GridColumn("R", 1, HorizontalAlignment.Center) },
                null, "zkg9v9cv", EntriesColumnGroup.Ids(new[] { KishuTabId, "nklfq8pi" }));
        }
        return groups;
    }

    /// <summary>騎手履歴タブ（走ごとの騎手と騎手ランク）。</summary>
    private EntriesTab AddKishuRirekiTab() {
        // Group indexes PastRaces directly, so PastRunNumber maps group 0 to run 1. TabCheckTarget
        // yields a jockey only for the name column of a past run that exists, and null otherwise.
        return new EntriesTab(
            AddPage("騎手履歴"), KishuRirekiColumnGroups(), KishuRirekiCellText,
            OpenUma, EntriesLeft.Basic, null, null, true, null, null,
            (h, group, item) => PastRun(h, group)) {
            PastRunNumber = group => group + 1,
            TabId = KishuRirekiTabId,
            // 走ごとの騎手を成績確認の対象にする
            TabCheckTarget = (h, group, item) => item == 0 && h.PastRaces != null && group < h.PastRaces.Count
                ? (CheckKind.Kishu, h.PastRaces[group].KishuCode, h.PastRaces[group].Kishu)
                : ((CheckKind, string, string)?)null,
        };
    }

    private static string KishuRirekiCellText(RaceUma h, int group, int item, ref CellStyle style) {
        // A horse with fewer past runs than groups gets blank cells in the extra groups; for
        // example, 3 past runs leaves groups 3 and above empty.
        if (h.PastRaces == null || group >= h.PastRaces.Count) return "";
        RaceUma r = h.PastRaces[group];
        if (item == 0) return CellColors.PaintKishu(ref style, r);
        // The rank column converts the letter rank to a Rank for the cell colour, then shows the
        // letter itself.
        CellColors.PaintRank(ref style, Rank.OfLetterRank(r.KishuRank!.Value));
        return r.KishuRank.ToS();
    }

    /// <summary>推定ラップタブの列グループ（前半・後半・区間ラップ）。</summary>
    internal static EntriesColumnGroup[] LapColumnGroups() {
        // All lap columns share one width, sized to fit the sample text "99.99", which matches the
        // two-decimal formatting in LapCellText.
        var lapWidth = ColWidth.Text("99.99");
        // Twenty sectional columns are created up front; ReloadLapTab hides those beyond the
        // current race's lap count.
        var lapCols = Enumerable.Range(1, 20)
            .Select(i => new GridColumn($"L{i}", lapWidth, HorizontalAlignment.Right)).ToArray();
        // Group order matters: LapCellText switches on 0, 1 and default, and both GroupChoice and
        // SetVisible treat index 2 as the sectional group.
        return new EntriesColumnGroup[] {
            new EntriesColumnGroup("前半（200m補正）",
                new[] {
                    new GridColumn("1F", lapWidth, HorizontalAlignment.Right),
                    new GridColumn("2F", lapWidth, HorizontalAlignment.Right),
                    new GridColumn("3F", lapWidth, HorizontalAlignment.Right),
                    new GridColumn("前3", lapWidth, HorizontalAlignment.Right) },
                "前半", "b8urpp9f", EntriesColumnGroup.Ids(new[] { "alu3is04", "t7d18ubo", "tat1wi6r", "vdj5math" })),
            new EntriesColumnGroup("後半",
                new[] {
                    new GridColumn("後3F", lapWidth, HorizontalAlignment.Right),
                    new GridColumn("後2F", lapWidth, HorizontalAlignment.Right),
                    new GridColumn("後1F", lapWidth, HorizontalAlignment.Right),
                    new GridColumn("後3", lapWidth, HorizontalAlignment.Right) },
                null, "e79v9bl4", EntriesColumnGroup.Ids(new[] { "kdbr7cfh", "r9hycemo", "ylfwo30q", "vkj3ogdo" })),
            new EntriesColumnGroup("区間", lapCols, null, "p2iv8e2v", null),
        };
    }

    private void AddLapTab() {
        // Rows come in finishing order via ByChakujun; the sectional group is picked as a whole,
        // while the first two groups are picked column by column.
        _lapTab = new EntriesTab(
            AddPage("推定ラップ"), LapColumnGroups(), LapCellText,
            OpenUma, EntriesLeft.Result, ByChakujun) {
            GroupChoice = g => g == 2 ? EntriesGroupChoice.Whole : EntriesGroupChoice.Columns,
            TabId = LapTabId,
        };
    }

    /// <summary>馬を着順で並べる（着順のない馬は末尾）。</summary>
    private static List<RaceUma> ByChakujun(List<RaceUma> entries) {
        // A horse with no finishing position (ToI of 0 or less) maps to int.MaxValue and sorts
        // last. OrderBy is stable, so finishes 3, none, 1 come out as 1, 3, none.
        return entries.OrderBy(e => e.Chakujun.ToI > 0 ? e.Chakujun.ToI : int.MaxValue).ToList();
    }

    /// <summary>レースが替わったら区間タブの列をそのレースのラップ数に合わせて表示し替える。
    /// 列は 20 本固定で、ラップの数だけを表示する。見出しは区間のラップそのもの（例：10.7-11.1-12.2-12.8-12.8）。</summary>
    private void ReloadLapTab(Race race) {
        // レースがない時は空
        List<Haron> laps = race == null ? new List<Haron>() :
            race.LapTimes.Select(c => new Haron(c)).Where(h => h.HasValue).ToList();
        // Joins the valid laps into the sectional heading; laps a, b, c give "区間（a-b-c）".
        string sub = string.Join("-", laps.Select(h => h.ToS()));
        // Headings are passed in group order. With no parsable laps, including when there is no
        // race, the sectional heading stays plain "区間".
        _lapTab.Reload(_entries, new[] {
            "前半（200m補正）",
            "後半",
            laps.Count > 0 ? "区間（" + sub + "）" : "区間",
        });
        // Capped at 20 because only 20 columns exist; with 12 laps, sectional columns 0–11 show,
        // while groups 0 and 1 are always fully visible.
        int n = Math.Min(laps.Count, 20);
        _lapTab.SetVisible((g, c) => g != 2 || c < n);
    }

    /// <summary>推定ラップタブの表示。</summary>
    private string LapCellText(RaceUma h, int group, int item, ref CellStyle style) {
        // A horse with no lap estimate gets all cells blank in this tab.
        RaceUmaLap lap = h.Lap;
        if (lap == null) return "";

        double? v;
        bool fast = false;
        // In groups 0 and 1, items 0–2 are single-furlong values coloured against the track, and
        // item 3 is a summary column left unpainted.
        switch (group) {
            case 0: // 前半（200m補正）
                v = item switch { 0 => lap.HoseiLap01, 1 => lap.HoseiLap02, 2 => lap.HoseiLap03, _ => lap.HoseiZenhan3f };
                fast = item < 3; // 前3 は塗らない
                break;
            case 1: // 後半
                v = item switch { 0 => lap.Last3f, 1 => lap.Last2f, 2 => lap.Last1f, _ => lap.Agari3f };
                fast = item < 3;
                break;
            default: // 区間（推定ラップ保存値）。塗らない
                // An item past the stored laps yields null instead of indexing out of range.
                v = item < lap.Laps.Length ? lap.Laps[item] : null;
                break;
        }
        if (fast) CellColors.PaintFastLap(ref style, v, h.Race?.Track);

        // Every group formats its value with two decimals.
        return PyMath.FormatFloat(v, 2);
    }

    private ToolStripItem[] LogicToolItems() {
        // The icon is sized from the _nav toolbar; clicking opens the forecast window for _denma
        // through _main.
        var btn = new ToolStripButton("予想", ToolIcons.Yosou(ToolBars.IconSize(_nav))) {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = "予想ロジックを適用した結果（印・点・適用ルール）を別ウィンドウで開きます",
        };
        btn.Click += delegate { _main.ShowYosou(_denma); };
        return new ToolStripItem[] { btn };
    }

    private void SetupRaceCommentBar() {
        // 横幅の基本形: [マーク][コメント欄(残りを使う)][保存][定型文▼]。ヘッダーの直下に置き、保存は FormMain 経由で行う
        _raceMark = new ComboBox { Font = Font, DropDownStyle = ComboBoxStyle.DropDownList,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 6, 0) };
        // The blank first entry lets the race mark be cleared, and SaveRaceComment stores "" when
        // nothing is selected.
        _raceMark.Items.Add("");
        foreach (string m in YosouMark.RaceMarks) _raceMark.Items.Add(m);
        // 幅は「検討」が入る分だけ
        _raceMark.Width = TextRenderer.MeasureText("検討", _raceMark.Font).Width + SystemInformation.VerticalScrollBarWidth + 16;

        // The combo's height becomes the height of the text box and both buttons, so the row lines
        // up.
        int h = _raceMark.Height;
        _raceComment = new TextBox { AutoSize = false, Height = h, Anchor = AnchorStyles.Left | AnchorStyles.Right,
            PlaceholderText = "レースコメント...", Margin = new Padding(0, 0, 6, 0) };
        // Enter saves immediately; SuppressKeyPress keeps the key from reaching the single-line
        // box.
        _raceComment.KeyDown += delegate (object s, KeyEventArgs e) {
            if (e.KeyCode != Keys.Enter) return;
            SaveRaceComment();
            e.Handled = e.SuppressKeyPress = true; // 改行音を出さない
        };

        var save = BarButton("保存", Font, h, new Padding(0, 0, 4, 0));
        save.Click += delegate { SaveRaceComment(); };
        var templates = BarButton("定型文▼", Font, h, Padding.Empty);
        templates.Click += delegate { ShowRaceTemplates(templates); };

        // Column 1 takes 100 percent of the leftover width, and the other three size to their
        // controls, so only the comment box stretches.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty };
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.Controls.Add(_raceMark, 0, 0);
        table.Controls.Add(_raceComment, 1, 0);
        table.Controls.Add(save, 2, 0);
        table.Controls.Add(templates, 3, 0);

        // Height h + 6 leaves room for the 3-pixel top and bottom padding; the left padding
        // follows the header's.
        _raceCommentBar = new Panel { Dock = DockStyle.Top, Height = h + 6,
            Padding = new Padding(panelHeader.Padding.Left, 3, 6, 3) };
        _raceCommentBar.Controls.Add(table);
        Controls.Add(_raceCommentBar);
        // Docked controls lay out from the highest child index down. Taking the header's index
        // pushes the header one place higher, so the header docks first and the bar directly below
        // it.
        Controls.SetChildIndex(_raceCommentBar, Controls.GetChildIndex(panelHeader));

        // 別の窓で変わった印・レースコメントを受け取る。閉じたら解除
        _main.UmaMarkChanged += OnUmaMarkChanged;
        _main.RaceCommentChanged += OnRaceCommentChanged;
        FormClosed += delegate {
            _main.UmaMarkChanged -= OnUmaMarkChanged;
            _main.RaceCommentChanged -= OnRaceCommentChanged;
        };
    }

    /// <summary>
    /// The width is the text width plus 20 pixels, but never less than the height, so short labels
    /// still get a usable button.
    /// </summary>
    private static Button BarButton(string text, Font font, int height, Padding margin) {
        var btn = new Button { Text = text, Font = font, AutoSize = false, Height = height,
            Margin = margin, Anchor = AnchorStyles.Left, Padding = Padding.Empty };
        btn.Width = Math.Max(height, TextRenderer.MeasureText(text, btn.Font).Width + 20);
        return btn;
    }

    private void ReloadRaceCommentBar() {
        // A stored mark missing from the list (not one of RaceMarks) is appended first, so it can
        // still be selected and shown.
        RaceComment rc = _main.Services.RaceComment.GetOrEmpty(RaceCode);
        if (rc.Mark != "" && !_raceMark.Items.Contains(rc.Mark)) _raceMark.Items.Add(rc.Mark);
        _raceMark.SelectedItem = rc.Mark;
        _raceComment.Text = rc.Comment;
    }

    private void SaveRaceComment() {
        // A null selection is saved as an empty mark.
        _main.SaveRaceComment(RaceCode, (string)_raceMark.SelectedItem ?? "", _raceComment.Text);
    }

    private void ShowRaceTemplates(Control button) {
        var menu = new ContextMenuStrip();
        // Builds a fresh menu on each click, with one item per template. Choosing an item only
        // fills the bar and focuses the comment box; saving stays a separate step.
        foreach ((string mark, string comment) in _main.Services.RaceComment.GetTemplates()) {
            var item = new ToolStripMenuItem(mark + ": " + comment);
            item.Click += delegate {
                _raceMark.SelectedItem = mark;
                _raceComment.Text = comment;
                _raceComment.Focus();
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("定型文を編集...", null, delegate { _main.EditRaceCommentTemplates(); });
        // Disposal is queued with BeginInvoke so the menu is not disposed inside its own Closed
        // event.
        menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
        menu.Show(button, new Point(0, button.Height));
    }

    /// <summary>馬の印メニューを開く（選んだ印は FormMain 経由で保存する）。</summary>
    public void EditMark(RaceUma h, OddsGrid grid, Point location) {
        // The chosen mark goes to _main together with the race and horse codes. This method does
        // not change h.YosouMark itself; the grids refresh through OnUmaMarkChanged.
        UmaMarkMenu.Show(grid, location, h.YosouMark, mark => _main.SaveUmaMark(RaceCode, h.UmaCode, mark));
    }

    // ================= 全ウィンドウの印同期（他窓で付けた印が開いている窓に即出る） =================

    /// <summary>馬の印が別の窓で変わった → このレースのものなら印を引き直して再描画。</summary>
    private void OnUmaMarkChanged(RaceCode raceCode) {
        // Compares the code values, so events for other races are ignored.
        if (raceCode.Value != RaceCode.Value) return;
        _main.Services.UmaMark.ApplyTo(RaceCode, _entries);
        // Invalidates every OddsGrid on every tab page, so hidden tabs also show the new marks
        // when selected.
        foreach (OddsGrid g in tabs.TabPages.Cast<TabPage>().SelectMany(p => p.Controls.OfType<OddsGrid>())) g.Invalidate();
    }

    /// <summary>レース単位のコメントが別の窓で変わった → このレースのものならコメント欄を引き直し。</summary>
    private void OnRaceCommentChanged(RaceCode raceCode) {
        if (raceCode.Value != RaceCode.Value) return;
        ReloadRaceCommentBar();
    }

    /// <summary>マイニング表の列グループ（タイム型・対戦型）。</summary>
    internal static EntriesColumnGroup[] MiningColumnGroups() {
        // タイム型: 予想タイム / 順 / 誤差＋ / 誤差−
        var timeSpan = new[] {
            new GridColumn("予想タイム", 7, HorizontalAlignment.Center),
            new GridColumn("順", 2, HorizontalAlignment.Center),
            new GridColumn("誤差＋", 5, HorizontalAlignment.Right),
            new GridColumn("誤差−", 5, HorizontalAlignment.Right),
        };
        // 対戦型: スコア / 順
        return new[] {
            new EntriesColumnGroup("タイム型", timeSpan, null, "wniaij5s",
                EntriesColumnGroup.Ids(new[] { "wniaij5s", "gj3il4zz", "fsm5je2z", "w6zmk0rk" })),
            new EntriesColumnGroup("対戦型",
                new[] {
                    new GridColumn("スコア", 6, HorizontalAlignment.Right),
                    new GridColumn("順", 2, HorizontalAlignment.Center) },
                null, TaisenTabId, EntriesColumnGroup.Ids(new[] { "gfavkcah", "gj3il4zz" })),
        };
    }

    /// <summary>マイニングタブ（タイム型予想と対戦型スコアの表示）。</summary>
    private EntriesTab AddMiningTab() {
        // MiningSortKey supplies the per-column sort; the field is kept so ReloadMiningTab can
        // reload the same tab.
        _miningTab = new EntriesTab(
            AddPage("マイニング"), MiningColumnGroups(), MiningCellText, OpenUma, EntriesLeft.Basic,
            null, null, true, MiningSortKey)
            { TabId = MiningTabId };
        return _miningTab;
    }

    private void ReloadMiningTab() {
        // _mining is replaced on each reload; MiningTimeOf, MiningScoreOf and both rank helpers
        // read it.
        _mining = _main.Services.Mining.GetByRaceCode(RaceCode.Value);
        // 見出しに予想の区分名を添える
        string timeKind = MiningPrediction.KubunName(_mining.TimeKubun);
        string scoreKind = MiningPrediction.KubunName(_mining.ScoreKubun);
        string timeHead = timeKind != "" ? "タイム型（" + timeKind + "）" : "タイム型";
        // The score heading adds the first two characters of its kind only when that kind is set
        // and differs from the time kind; if both match, it shows plain "対戦型".
        string scoreHead = scoreKind == "" || scoreKind == timeKind ? "対戦型" : "対戦型（" + scoreKind[..2] + "）";
        _miningTab.Reload(_entries, new[] { timeHead, scoreHead });
    }

    /// <summary>
    /// Looks up by horse number; a missing number or a missing entry gives null.
    /// </summary>
    private MiningTime MiningTimeOf(RaceUma h) =>
        h.Umaban.HasValue && _mining.Times.TryGetValue(h.Umaban.ToI, out MiningTime m) ? m : null;

    private double? MiningScoreOf(RaceUma h) =>
        h.Umaban.HasValue && _mining.Scores.TryGetValue(h.Umaban.ToI, out double s) ? s : null;

    /// <summary>予想タイムの順（1が最速・同タイムは同順）。</summary>
    private int? MiningTimeRank(RaceUma h) {
        // Rank is one plus the number of strictly faster times, so times 1.0, 1.0 and 1.5 rank 1,
        // 1 and 3.
        MiningTime t = MiningTimeOf(h);
        if (t == null) return null;
        int better = 0;
        foreach (MiningTime other in _mining.Times.Values) if (other.Time < t.Time) better++;
        return better + 1;
    }

    /// <summary>スコアの順（高い順・同点同順）。</summary>
    private int? MiningScoreRank(RaceUma h) {
        // Rank is one plus the number of strictly higher scores, so 80, 75 and 75 rank 1, 2 and 2.
        double? s = MiningScoreOf(h);
        if (s is null) return null;
        int better = 0;
        foreach (double other in _mining.Scores.Values) if (other > s) better++;
        return better + 1;
    }

    /// <summary>マイニングタブの表示。タイム型・対戦型それぞれの順の列に順位色を付ける。</summary>
    private string MiningCellText(RaceUma h, int group, int item, ref CellStyle style) {
        static string F(double v, int digits) => PyMath.FormatFloat(v, digits);

        if (group == 0) { // タイム型: 予想タイム / 順 / 誤差＋ / 誤差−
            MiningTime t = MiningTimeOf(h);
            if (t == null) return "";
            switch (item) {
                case 0: return t.TimeText;
                // t is non-null here, so MiningTimeRank returns a value; the rank also sets the
                // cell colour.
                case 1: int rank = MiningTimeRank(h)!.Value; CellColors.PaintRank(ref style, rank); return rank.ToString(CultureInfo.InvariantCulture);
                case 2: return F(t.ErrorFaster, 2);
                default: return F(t.ErrorSlower, 2);
            }
        }

        // 対戦型: スコア / 順 の 2 列
        double? score = MiningScoreOf(h);
        if (score is null) return "";
        // The score shows one decimal; the rank column below is coloured like the time rank.
        if (item == 0) return F(score.Value, 1);
        int r = MiningScoreRank(h)!.Value;
        CellColors.PaintRank(ref style, r);
        return r.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>マイニングタブの列ごとの並べ替えキー（タイムは速い順、誤差・スコアは高い順、スコアの順は昇順）。</summary>
    private EntriesSortKey MiningSortKey(int group, int item) => (group, item) switch {
        (0, 0) or (0, 1) => EntriesSortKey.Asc(h => MiningTimeOf(h)?.Time),
        (0, 2) => EntriesSortKey.Desc(h => MiningTimeOf(h)?.ErrorFaster),
        (0, 3) => EntriesSortKey.Desc(h => MiningTimeOf(h)?.ErrorSlower),
        (1, 0) => EntriesSortKey.Desc(MiningScoreOf),
        (1, 1) => EntriesSortKey.Asc(h => MiningScoreRank(h) is int r ? (double?)r : null),
        _ => null,
    };

    private void UpdateOddsButton() {
        // Exactly one odds control is visible: the plain button when the launcher is unavailable,
        // the split button when it is available.
        bool available = JvOddsVisualizerLauncher.IsAvailable;
        _btnShowOdds.Visible = !available;
        _btnShowOddsSplit.Visible = available;
    }

    /// <summary>スクリーンショット用。分割ボタンが見えている時だけ、そのドロップダウンを開く。</summary>
    internal void ShowOddsMenuForShot() {
        // Does nothing unless a screenshot directory is configured.
        if (AppConfig.ScreenshotDir != null && _btnShowOddsSplit.Visible) _btnShowOddsSplit.ShowDropDown();
    }
}
