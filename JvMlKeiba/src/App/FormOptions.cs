/*
 * An options dialog that turns the designer's data layout into a list of pages on the left and the
 * selected page on the right. The constructor builds each page, AddPage wraps it in a titled panel
 * and records it in both _pages and the list, and SortPages reorders both by PageOrder. OnLoad
 * then sizes the window to the largest page and selects the first page to show. Edits stay in the
 * controls until OK. ButtonOk_Click then validates, creates the data folder, runs the Apply
 * methods of every partial page, writes into the shared AppConfig and saves it once.
 * DataRootChanged, ModelGenerationChanged and Templates tell the caller what changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>オプション画面で入力欄を左の一覧から切り替えて表示する。「ウィンドウ・起動」ページ（色モード・
/// 起動時・画面サイズを保存・常に最大化）。</summary>
public partial class FormOptions : Form
{
    /// <summary>
    /// The config shared with the caller. The dialog reads its starting values from it and writes
    /// into it only while OK is being handled.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// The title of the page to show first. It is kept because FitPages only runs in OnLoad, after
    /// construction.
    /// </summary>
    private readonly string? _initialPage;

    private CheckBox _rememberSizes = null!;
    private CheckBox _singleWindow = null!;
    private CheckBox _checkUpdate = null!;
    private CheckBox _alwaysMaximize = null!;

    /// <summary>「ウィンドウ・起動」ページ。</summary>
    public const string PageWindow = "ウィンドウ・起動";

    /// <summary>配色（明るい／暗い）。</summary>
    private ComboBox _colorMode = null!;

    public const string PageData = "データ";
    public const string PageModel = "予測モデル";
    public const string PageOddsAutoFetch = "オッズの自動取得";
    public const string PageRaceCommentTemplates = "レースメモの定型文";
    public const string PageAutoMark = "検討除外の条件";
    public const string PageBaken = "馬券";
    public const string PageEvColors = "期待値の色";
    public const string PageEntries = "出馬表";
    public const string PageRaceList = "レース一覧";
    public const string PageUma = "馬詳細";
    public const string PageIpat = "IPAT 連携";

    /// <summary>ページの表示順。一覧もこの順に並べる。</summary>
    private static readonly string[] PageOrder =
    {
        PageData, PageModel, PageWindow, PageRaceList, PageEntries, PageUma, PageOddsAutoFetch, PageAutoMark, PageRaceCommentTemplates, PageEvColors,
        PageBaken, PageIpat, PageJvo,
    };

    private OddsAutoFetchIntervalPage _oddsPage = null!;
    /// <summary>
    /// Null when the caller passed no templates. The page is then missing, and Templates stays null
    /// after OK.
    /// </summary>
    private RaceCommentTemplatePage? _templatePage;
    private RaceAutoMarkRulePage _autoMarkPage = null!;
    private TextBox _bakenAmounts = null!;
    private ExpectedValueColorsPage _evColorsPage = null!;
    private EntriesOptionsPage _entriesPage = null!;
    private CheckBox _raceListShowBaken = null!;
    private CheckBox _umaShowJogai = null!;
    private CheckBox _askBeforeWork = null!;

    /// <summary>左のページの一覧。</summary>
    private readonly ListBox _pageList = new()
    {
        IntegralHeight = false,
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.FixedSingle,
    };

    private readonly Panel _pageHost = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Pages in display order once SortPages has run. Each index matches the _pageList item at the
    /// same position; ShowPage, FitPages and ValidateSettingPages rely on this.
    /// </summary>
    private readonly List<(string Title, Control Content)> _pages = new();

    /// <summary>履歴に記録する画面の種類とチェックボックス。</summary>
    private readonly List<(string Kind, CheckBox Check)> _historyKinds = new();
    private NumericUpDown _historyLimit = null!;

    /// <summary>データフォルダを変更したか。</summary>
    public bool DataRootChanged { get; private set; }

    /// <summary>
    /// The order matters. InitializeComponent creates the designer controls, and BuildPageLayout
    /// moves them into the page layout and registers the data page. The Add methods then append
    /// pages, and SortPages must run after all of them so the list and _pages share the final
    /// order.
    /// </summary>
    public FormOptions(AppConfig config, bool allowDataRootChange,
        IReadOnlyList<(string Key, string Label)>? generations = null,
        IReadOnlyList<RaceCommentTemplate>? templates = null, string? initialPage = null)
    {
        InitializeComponent();
        AppIcon.Apply(this);
        _config = config;
        textDataRoot.Text = config.DataRoot;
        var dataNote = "空にするか「デフォルトに戻す」をクリックすると、デフォルトの場所（" + AppConfig.DefaultDataRoot + "）を使用します。";
        // When a --data argument is in effect, the box shows the stored setting rather than the
        // folder in use, so OK saves a setting that applies to later launches.
        if (AppConfig.DataRootArgument != null)
        {
            textDataRoot.Text = string.IsNullOrWhiteSpace(config.DataRootSetting) ? AppConfig.DefaultDataRoot : config.DataRootSetting;
            dataNote = "いまはコマンドラインの --data（" + AppConfig.DataRootArgument + "）で起動しているため、ここで変更したデータフォルダは次に --data なしで起動したときから使用されます。";
        }
        // This check comes last, so its note replaces any note set above.
        if (!allowDataRootChange)
        {
            textDataRoot.Enabled = false;
            buttonBrowse.Enabled = false;
            buttonDefault.Enabled = false;
            dataNote = "取得中はデータフォルダを変更できません。取得が終わってから変更してください。";
        }
        labelDataNote.Text = dataNote;
        textOutputRoot.Text = config.OutputRoot;
        labelOutputNote.Text = "出力するファイル（コメントの CSV・決定木の画像など）の置き場所。空にするか「デフォルトに戻す」をクリックすると、デフォルトの場所（" + AppConfig.DefaultOutputRoot + "）を使用します。";
        BuildPageLayout();
        AddModelGeneration(generations);
        AddWindowOptions();
        AddSettingPages(templates);
        AddJvoOptions();
        AddIpatOptions();
        SortPages();
        _initialPage = initialPage;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Runs after every page exists. Setting the list selection there shows the first page.
        FitPages(_initialPage);
    }

    private void ButtonBrowse_Click(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "データフォルダを選択してください",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        // The dialog starts at the current text only if that folder exists. Cancelling keeps the
        // text.
        if (Directory.Exists(textDataRoot.Text)) dialog.SelectedPath = textDataRoot.Text;
        if (dialog.ShowDialog(this) == DialogResult.OK) textDataRoot.Text = dialog.SelectedPath;
    }

    private void ButtonDefault_Click(object? sender, EventArgs e)
    {
        // OK later turns this default path into an empty setting, the same as leaving the box
        // empty.
        textDataRoot.Text = AppConfig.DefaultDataRoot;
    }

    private void ButtonOutputBrowse_Click(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "出力先を選択してください",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        if (Directory.Exists(textOutputRoot.Text)) dialog.SelectedPath = textOutputRoot.Text;
        if (dialog.ShowDialog(this) == DialogResult.OK) textOutputRoot.Text = dialog.SelectedPath;
    }

    private void ButtonOutputDefault_Click(object? sender, EventArgs e)
    {
        textOutputRoot.Text = AppConfig.DefaultOutputRoot;
    }

    /// <summary>
    /// Every failing step shows a warning and returns, which leaves the dialog open. The data
    /// folder, the odds viewer path and the voting options are checked before the output folder.
    /// </summary>
    private void ButtonOk_Click(object? sender, EventArgs e)
    {
        if (!ValidateSettingPages()) return;

        var dataText = textDataRoot.Text.Trim();
        // An empty box means the default; for example, "   " trims to "" and becomes
        // AppConfig.DefaultDataRoot.
        var dataRoot = dataText == "" ? AppConfig.DefaultDataRoot : dataText;
        try
        {
            dataRoot = Path.GetFullPath(dataRoot);
            // The folder is created here, so a bad location is reported before anything is saved.
            Directory.CreateDirectory(dataRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            MessageBox.Show(this, "データフォルダを作成できませんでした。\n" + dataRoot + "\n\n" + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!ApplyJvoOptions()) return;
        if (!ApplyIpatOptions()) return;

        var outputText = textOutputRoot.Text.Trim();
        var outputRoot = outputText == "" ? AppConfig.DefaultOutputRoot : outputText;
        try
        {
            outputRoot = Path.GetFullPath(outputRoot);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            MessageBox.Show(this, "出力先が正しくありません。\n" + outputRoot + "\n\n" + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // After both paths are expanded, a choice equal to the default (ignoring case) is stored
        // as an empty setting, the same as an empty box.
        _config.OutputRootSetting = string.Equals(outputRoot, Path.GetFullPath(AppConfig.DefaultOutputRoot), StringComparison.OrdinalIgnoreCase)
            ? ""
            : outputRoot;

        // Read before the new setting is applied, so DataRootChanged compares the folders in use,
        // ignoring case. For example, C:\Data and c:\data count as no change.
        var oldDataRoot = _config.DataRoot;
        ApplyModelGeneration();
        ApplyWindowOptions();
        ApplySettingPages();
        _config.DataRootSetting = string.Equals(dataRoot, Path.GetFullPath(AppConfig.DefaultDataRoot), StringComparison.OrdinalIgnoreCase)
            ? ""
            : dataRoot;
        _config.Save();
        DataRootChanged = !string.Equals(oldDataRoot, _config.DataRoot, StringComparison.OrdinalIgnoreCase);
        // Setting DialogResult before Close lets ShowDialog return OK to the caller.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// デザイナーの配置を、左のページの一覧と右のページの表示に組み替える。
    /// </summary>
    private void BuildPageLayout()
    {
        // tableData and panelButtons are detached from the designer containers before tableRoot is
        // disposed. Disposing a container disposes its child controls, and these two are reused.
        groupData.Controls.Remove(tableData);
        tableRoot.Controls.Remove(panelButtons);
        Controls.Remove(tableRoot);
        tableRoot.Dispose();

        // The extra data rows are appended to tableData before it becomes the data page.
        AddWorkAfterFetchOption();
        AddPage(PageData, tableData);
        Padding = Padding.Empty;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(LogicalToDeviceUnits(10)),
        };
        // The list column is a fixed 170 logical units wide. FitPages adds the same amount when it
        // computes the window width.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LogicalToDeviceUnits(170)));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(_pageList, 0, 0);
        root.Controls.Add(_pageHost, 1, 0);
        root.Controls.Add(panelButtons, 0, 1);
        root.SetColumnSpan(panelButtons, 2);
        _pageHost.Padding = new Padding(LogicalToDeviceUnits(28), 0, 0, 0);

        Controls.Add(root);

        // Any change of list selection, including the one FitPages makes, shows the page at that
        // index.
        _pageList.SelectedIndexChanged += (_, _) => ShowPage(_pageList.SelectedIndex);
    }

    /// <summary>「レースメモの定型文」で表を編集しているあいだは、Enter と Esc をそのままグリッドへ渡す
    /// （Enter で OK になったり、Esc でフォームが閉じたりしない）。</summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Returning false without calling the base method keeps Enter and Esc away from
        // AcceptButton and CancelButton, so the focused grid receives them.
        if ((keyData == Keys.Enter || keyData == Keys.Escape) && _templatePage != null && _templatePage.View.ContainsFocus)
        {
            return false;
        }
        return base.ProcessDialogKey(keyData);
    }

    private void ShowPage(int index)
    {
        // Out-of-range indices, including -1 when the list is cleared, are ignored. Only one page
        // is hosted at a time, placed past the host's left padding.
        if (index < 0 || index >= _pages.Count) return;
        _pageHost.SuspendLayout();
        _pageHost.Controls.Clear();
        _pages[index].Content.Location = new Point(_pageHost.Padding.Left, 0);
        _pageHost.Controls.Add(_pages[index].Content);
        _pageHost.ResumeLayout();
    }

    /// <summary>ウィンドウの大きさを最大のページに合わせ、最初に表示するページを選ぶ。</summary>
    private void FitPages(string? initialPage)
    {
        // Takes the largest width and the largest height separately. For example, pages of 500×300
        // and 400×450 give 500×450.
        var largest = _pages
            .Select(p => p.Content.GetPreferredSize(Size.Empty))
            .Aggregate(Size.Empty, (a, b) => new Size(Math.Max(a.Width, b.Width), Math.Max(a.Height, b.Height)));
        var gap = LogicalToDeviceUnits(10);
        var buttons = panelButtons.GetPreferredSize(Size.Empty);
        // The width adds the padding on both sides, the fixed list column, the host's left
        // padding, the widest page and one more gap. The height adds the tallest page, the button
        // row and its margins.
        ClientSize = new Size(
            gap * 2 + LogicalToDeviceUnits(170) + _pageHost.Padding.Horizontal + largest.Width + gap,
            gap * 2 + largest.Height + buttons.Height + panelButtons.Margin.Vertical + gap);

                // A null or unknown title gives -1, which Math.Max turns into the first page.
                var initial = _pages.FindIndex(p => p.Title == initialPage);
        _pageList.SelectedIndex = Math.Max(0, initial);
    }

    /// <summary>ページを表示順に並べ替え、一覧も同じ順にする。同じ順番のページは追加した順のまま。</summary>
    private void SortPages()
    {
        // A stable sort on the position in PageOrder, with the order of addition breaking ties.
        // Titles missing from PageOrder all share the last position and keep the order in which
        // they were added.
        var sorted = _pages
            .Select((p, i) => (Page: p, Index: i))
            .OrderBy(x => PageOrderIndex(x.Page.Title))
            .ThenBy(x => x.Index)
            .Select(x => x.Page)
            .ToList();
        _pages.Clear();
        _pages.AddRange(sorted);
        // The list is rebuilt because AddPage filled it in the order of addition.
        _pageList.Items.Clear();
        foreach (var page in _pages) _pageList.Items.Add(page.Title);
    }

    /// <summary>ページに並べ替える順番。一覧にない名前は最後に置く。</summary>
    internal static int PageOrderIndex(string title)
    {
        // Returns the position in PageOrder: PageData gives 0 and PageJvo gives 12. Any title not
        // in the array gives 13, the array length, which sorts after every listed page.
        var index = Array.IndexOf(PageOrder, title);
        return index < 0 ? PageOrder.Length : index;
    }

    /// <summary>見出しと入力欄を縦に並べたページ。左の一覧で切り替える。</summary>
    private void AddPage(string title, Control content)
    {
        // Each page becomes a one-column table, with a bold title at 1.3 times the form font above
        // the content. The title is added to the list at once, and SortPages later rebuilds both.
        content.Margin = Padding.Empty;
        var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Location = Point.Empty };
        panel.Controls.Add(new Label
        {
            Text = title,
            AutoSize = true,
            UseMnemonic = false,
            Font = new Font(Font.FontFamily, Font.Size * 1.3F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(8)),
        });
        panel.Controls.Add(content);
        _pages.Add((title, panel));
        _pageList.Items.Add(title);
    }

    /// <summary>出馬表・レース一覧・馬詳細・オッズの自動取得・定型文・検討除外・馬券・期待値の色のページを追加する。</summary>
    private void AddSettingPages(IReadOnlyList<RaceCommentTemplate>? templates)
    {
        // A null list of hidden tabs is passed on as an empty array.
        _entriesPage = new EntriesOptionsPage(this, _config.HiddenEntriesTabs ?? Array.Empty<string>(),
            _config.EntriesTabOrder, _config.EntriesCurrentRowLine, _config.EntriesUmarenJiku);
        AddPage(PageEntries, _entriesPage.View);
        AddPage(PageRaceList, BuildRaceListPage());
        AddPage(PageUma, BuildUmaPage());
        _oddsPage = new OddsAutoFetchIntervalPage(this, _config.OddsAutoFetchSeconds);
        AddPage(PageOddsAutoFetch, _oddsPage.View);
        // The template page exists only when the caller supplied templates.
        if (templates != null)
        {
            _templatePage = new RaceCommentTemplatePage(this, templates);
            AddPage(PageRaceCommentTemplates, _templatePage.View);
        }
        _autoMarkPage = new RaceAutoMarkRulePage(this, _config.RaceAutoMarkRule,
            "レース一覧の「検討除外を自動設定」で、チェックした条件に一致するレースに印「除外」と理由を設定します（印かコメントがもうあるレースは変更しません）。");
        AddPage(PageAutoMark, _autoMarkPage.View);
        AddPage(PageBaken, BuildBakenPage());
        _evColorsPage = new ExpectedValueColorsPage(this, _config.ExpectedValueBands);
        AddPage(PageEvColors, _evColorsPage.View);
    }

    /// <summary>レース一覧ページ。</summary>
    private Control BuildRaceListPage()
    {
        _raceListShowBaken = new CheckBox
        {
            Text = "馬券を購入したことがわかるようにする",
            AutoSize = true,
            Checked = _config.RaceListShowBaken,
        };
        return new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Controls =
            {
                _raceListShowBaken,
                new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
                    ForeColor = SystemColors.GrayText,
                    Text = "馬券を購入したレースに「購入」を表示します（開催別はマークの下、一覧は「購入」の列）。的中したレースは「購入」のセルを黄色で塗ります。",
                },
            },
        };
    }

    /// <summary>馬詳細ページ。</summary>
    private Control BuildUmaPage()
    {
        _umaShowJogai = new CheckBox
        {
            Text = "戦績に出走できなかったレースを表示する",
            AutoSize = true,
            Checked = _config.UmaHistoryShowJogai,
        };
        return new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Controls =
            {
                _umaShowJogai,
                new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
                    ForeColor = SystemColors.GrayText,
                    Text = "出馬投票をしたのに抽選で除外された・取り消したレースを、戦績の日付の位置に灰色の行で表示します（競走馬除外情報。2011年6月から）。見出しをクリックして並べ替えているあいだは表示しません。",
                },
            },
        };
    }

    /// <summary>馬券のページ（買い目に追加する金額）。</summary>
    private Control BuildBakenPage()
    {
        _bakenAmounts = new TextBox
        {
            Text = JvMlKeiba.Domain.Baken.BakenAmountChoices.ToText(_config.OddsBakenAmounts),
            Width = LogicalToDeviceUnits(300),
        };
        var reset = new Button { Text = "デフォルトに戻す", AutoSize = true, Margin = new Padding(6, 0, 3, 3) };
        reset.Click += (_, _) => _bakenAmounts.Text = JvMlKeiba.Domain.Baken.BakenAmountChoices.ToText(
            JvMlKeiba.Domain.Baken.BakenAmountChoices.Default);
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.Add(new Label
        {
            Text = "買い目に追加する金額",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 6, 8, 3),
        });
        row.Controls.Add(_bakenAmounts);
        row.Controls.Add(reset);
        return new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Controls =
            {
                row,
                new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
                    ForeColor = SystemColors.GrayText,
                    Text =
                        "オッズ画面でセルを右クリックしたときの「買い目に追加」の金額（円）。100円単位の金額をカンマで区切って 10 個まで入力します。",
                },
            },
        };
    }

    /// <summary>入力値を確認する。問題があればそのページを表示して false を返す。</summary>
    private bool ValidateSettingPages()
    {
        // Only the purchase amounts are checked here. The same text is parsed again in
        // ApplySettingPages.
        var bakenError = JvMlKeiba.Domain.Baken.BakenAmountChoices.Parse(_bakenAmounts.Text).Error;
        if (bakenError != null)
        {
            // The list switches to the page before the message appears, so the wrong input shows
            // behind it.
            _pageList.SelectedIndex = _pages.FindIndex(p => p.Title == PageBaken);
            MessageBox.Show(this, bakenError, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    /// <summary>入力を設定へ反映する。</summary>
    private void ApplySettingPages()
    {
        _config.OddsAutoFetchSeconds = _oddsPage.Seconds;
        _config.RaceAutoMarkRule = _autoMarkPage.Rule;
        // ValidateSettingPages has already rejected text that fails to parse, so Amounts here
        // comes from input that parsed without error.
        _config.OddsBakenAmounts = JvMlKeiba.Domain.Baken.BakenAmountChoices.Parse(_bakenAmounts.Text).Amounts;
        _config.ExpectedValueBands = _evColorsPage.Bands;
        _config.HiddenEntriesTabs = _entriesPage.Hidden;
        _config.EntriesTabOrder = _entriesPage.Order;
        _config.EntriesCurrentRowLine = _entriesPage.CurrentRowLine;
        _config.EntriesUmarenJiku = _entriesPage.UmarenJiku;
        _config.RaceListShowBaken = _raceListShowBaken.Checked;
        _config.UmaHistoryShowJogai = _umaShowJogai.Checked;
        _config.AskBeforeWorkAfterFetch = _askBeforeWork.Checked;
        // Null when there is no template page, which tells the caller the templates weren't
        // edited.
        Templates = _templatePage?.Templates;
    }

    /// <summary>データページに「必要な作業を実行する前に確認する」を追加する。</summary>
    private void AddWorkAfterFetchOption()
    {
        _askBeforeWork = new CheckBox
        {
            Text = "取得のあと、必要な作業を実行する前に確認する",
            AutoSize = true,
            Checked = _config.AskBeforeWorkAfterFetch,
            Margin = new Padding(3, LogicalToDeviceUnits(14), 3, 3),
        };
        var note = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            UseMnemonic = false,
            Text = "オフのときは、差分取得などのあとに必要な作業（レース前の準備・レース後の更新）を連続して実行します。オンのときは、実行するか確認します。",
        };
        // Appends two rows below the designer's four. With RowCount 4, the check box goes into row
        // 4 and the note into row 5, each spanning all four columns.
        var row = tableData.RowCount;
        tableData.RowCount = row + 2;
        tableData.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tableData.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tableData.Controls.Add(_askBeforeWork, 0, row);
        tableData.SetColumnSpan(_askBeforeWork, tableData.ColumnCount);
        tableData.Controls.Add(note, 0, row + 1);
        tableData.SetColumnSpan(note, tableData.ColumnCount);
    }

    /// <summary>予測に使用するモデルの世代。<c>予測モデル</c> ページに並べる。</summary>
    private ComboBox? _generation;
    private List<(string Key, string Label)>? _generations;

    /// <summary>モデルを切り替えたか。</summary>
    public bool ModelGenerationChanged { get; private set; }

    /// <summary>レースメモの定型文を編集した結果。</summary>
    public List<RaceCommentTemplate>? Templates { get; private set; }

    /// <summary>予測モデルのページを追加する。世代がないときは何もしない。</summary>
    private void AddModelGeneration(IReadOnlyList<(string Key, string Label)>? generations)
    {
        // No page is added when no generation is passed. _generation then stays null and
        // ApplyModelGeneration does nothing.
        if (generations == null || generations.Count == 0) return;
        _generations = generations.ToList();
        _generation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = LogicalToDeviceUnits(420) };
        foreach (var generation in _generations) _generation.Items.Add(generation.Label);
        // A saved key not found in the list gives -1, and the first generation is selected
        // instead.
        _generation.SelectedIndex = Math.Max(0, _generations.FindIndex(g => g.Key == _config.ModelGeneration));

        var content = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        content.Controls.Add(_generation);
        content.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            Text = "予測に使用するモデルの世代。世代は [データ] - [モデルの学習] で作成します。「同梱」はアプリに同梱しているモデルです。",
        });
        AddPage(PageModel, content);
    }

    /// <summary>選んだモデルの世代を設定へ反映する。</summary>
    private void ApplyModelGeneration()
    {
        // The combo box index maps straight back to _generations because the items were added in
        // the same order.
        if (_generation == null || _generation.SelectedIndex < 0) return;
        var key = _generations![_generation.SelectedIndex].Key;
        // The flag compares against the config before it is overwritten.
        ModelGenerationChanged = key != _config.ModelGeneration;
        _config.ModelGeneration = key;
    }

    /// <summary>
    /// 「ウィンドウ・起動」ページを追加する。画面サイズの保存、同種のウィンドウを1枚にするか、
    /// 起動時の更新確認、ウィンドウを常に最大化するか、配色、履歴の設定。
    /// </summary>
    private void AddWindowOptions()
    {
        _rememberSizes = new CheckBox
        {
            Text = "画面サイズを保存・復元する",
            AutoSize = true,
            Checked = _config.RememberChildWindowSizes,
        };
        _singleWindow = new CheckBox
        {
            Text = "同種のウィンドウは1枚のみ開く",
            AutoSize = true,
            Checked = _config.SingleWindowPerKind,
            Margin = new Padding(3, 10, 3, 3),
        };
        var content = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };               
        content.Controls.Add(_rememberSizes);
        content.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            Text = "オンのときは、閉じたときの大きさを画面の種類ごとに保存し、次に開くときに使用します（最大化・最小化のまま閉じたときは保存しません）。オフのときは保存せず、保存した大きさも使用しません（常に既定の大きさで開きます）。",
        });
        content.Controls.Add(_singleWindow);
        content.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            Text = "オンのときは、出馬表・馬詳細・オッズなどを開くと、前に開いていた同じ種類のウィンドウを閉じて、同じ場所に開きます。オフのときは、開くたびにウィンドウが増えます（見比べるとき）。",
        });
        _checkUpdate = new CheckBox
        {
            Text = "起動時に更新を確認する",
            AutoSize = true,
            Checked = _config.CheckUpdateOnStartup,
            Margin = new Padding(3, 10, 3, 3),
        };
        content.Controls.Add(_checkUpdate);
        content.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            Text = "新しいバージョンがあればお知らせします（取得・計算と、速報・オッズの自動取得の最中は確認しません）。",
        });
        _alwaysMaximize = new CheckBox
        {
            Text = "ウィンドウを常に最大化する",
            AutoSize = true,
            Checked = _config.AlwaysMaximizeChildWindows,
            Margin = new Padding(3, 10, 3, 3),
        };
        content.Controls.Add(_alwaysMaximize);
        content.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            Text = "オンのときは、出馬表・馬詳細などのウィンドウを最大化して開きます（次に開くウィンドウから）。",
        });
        AddColorModeOption(content);
        AddHistoryOptions(content);
        AddPage(PageWindow, content);
    }

    /// <summary>履歴に記録する画面と件数のオプション。</summary>
    private void AddHistoryOptions(FlowLayoutPanel flow)
    {
        flow.Controls.Add(new Label { Text = "履歴に記録する画面", AutoSize = true, Margin = new Padding(3, 14, 3, 3) });
        var kinds = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(20, 0, 3, 0),
        };
        // One check box per ScreenHistory kind, checked when that kind is enabled at the moment.
        // Each pair is kept so that ApplyWindowOptions can map the boxes back to their kinds.
        foreach (var (kind, text) in ScreenHistory.Kinds)
        {
            var check = new CheckBox
            {
                Text = text,
                AutoSize = true,
                Checked = ScreenHistory.IsEnabled(kind),
                Margin = new Padding(0, 3, 12, 3),
            };
            _historyKinds.Add((kind, check));
            kinds.Controls.Add(check);
        }
        flow.Controls.Add(kinds);

        // Both the range and the step are whole counts, so casting Value to int in
        // ApplyWindowOptions loses nothing.
        _historyLimit = new NumericUpDown
        {
            Minimum = 20,
            Maximum = 50,
            Width = LogicalToDeviceUnits(60),
            TextAlign = HorizontalAlignment.Right,
            Value = ScreenHistory.Limit,
        };
        var limitRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(20, 3, 3, 0),
        };
        limitRow.Controls.Add(new Label
        {
            Text = "記録する件数",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 6, 0),
        });
        limitRow.Controls.Add(_historyLimit);
        limitRow.Controls.Add(new Label
        {
            Text = "件（20〜50）",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(6, 6, 0, 0),
        });
        flow.Controls.Add(limitRow);
        flow.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            Text = "[履歴] メニューに、開いた画面を新しい順に並べます。チェックしていない画面は記録せず、今ある履歴からも削除します。",
        });
    }

    private void AddColorModeOption(FlowLayoutPanel flow)
    {
        var content = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(3, 10, 3, 3),
        };
        content.Controls.Add(new Label
        {
            Text = "配色",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 6, 0),
        });
        _colorMode = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = LogicalToDeviceUnits(120),
        };
        _colorMode.Items.AddRange(new object[] { "明るい", "暗い" });
        // Index 1 stands for dark and every other mode maps to index 0; ApplyWindowOptions uses
        // the same mapping in reverse.
        _colorMode.SelectedIndex = _config.ColorMode == AppColorMode.Dark ? 1 : 0;
        content.Controls.Add(_colorMode);

        flow.Controls.Add(content);
        flow.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            Text = "次回起動時に有効になります。",
        });
    }

    private void ApplyWindowOptions()
    {
        _config.ColorMode = _colorMode.SelectedIndex == 1 ? AppColorMode.Dark : AppColorMode.Light;
        _config.RememberChildWindowSizes = _rememberSizes.Checked;
        _config.SingleWindowPerKind = _singleWindow.Checked;
        _config.CheckUpdateOnStartup = _checkUpdate.Checked;
        _config.AlwaysMaximizeChildWindows = _alwaysMaximize.Checked;
        // The kinds to exclude are stored, that is, the unchecked ones, not the checked ones.
        _config.ScreenHistoryExcludedKinds = _historyKinds.Where(k => !k.Check.Checked).Select(k => k.Kind).ToArray();
        _config.ScreenHistoryLimit = (int)_historyLimit.Value;
        // Runs after the history fields have been written to the config.
        ScreenHistory.ApplySettings();
    }
}
