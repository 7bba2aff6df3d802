/*
 * Builds the entries form's toolbar, and handles exporting its tables and switching it to another
 * race. SetupNav creates every button once; ReloadNav runs per race and shows or enables the
 * buttons that depend on results or a race name. Export, the JSON copy and save, and the PDF save
 * all return early when `_denma` is null. Export reads the visible grids through ExportTables and
 * ExportCondition; BuildExport runs the same path on a hidden form. The result tab's column
 * groups, the builder that wires them and the cell-text switch must keep the same group indices.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Services;
using JvMlKeiba.Services.Views;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using static JvMlKeiba.Services.TableExport;

namespace JvMlKeiba.App;

/// <summary>出馬表画面。</summary>
public partial class FormEntries : Form, IPreparedChild, IUmaMarkEditor, IUmaMenuHost
{
    /// <summary>画面上部のツールバーを作る。</summary>
    private void SetupNav()
    {
        // Local factory for a plain image-and-text button; the click handler ignores the sender
        // and event args and runs the given action.
        ToolStripButton Button(string text, Image? image, string tip, Action click)
        {
            var button = new ToolStripButton(text, image)
            {
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                ToolTipText = tip,
            };
            button.Click += (_, _) => click();
            return button;
        }

        // The toolbar is created first because both icon sizes below come from its DPI.
        _nav = ToolBars.Create(this);
        var icon = ToolBars.IconSize(_nav);
        // Menu images are 16 px at 96 DPI, scaled linearly; at 144 DPI this gives round(16 × 1.5)
        // = 24 px.
        var menuSize = (int)Math.Round(16 * _nav.DeviceDpi / 96.0);

        // Sets a drop-down item's image at the scaled menu size and returns the same item, so it
        // can wrap an Add call inline.
        T With<T>(T item, Func<int, Image> image) where T : ToolStripItem
        {
            item.Image = image(menuSize);
            return item;
        }

        _btnOdds = Button("速報取得", ToolIcons.Reload(icon),
            "このレースの速報（オッズ・馬体重・開催情報・レース情報）を再取得します",
            () => _main.FetchSokuhouRace(RaceCode));
        _btnShowOdds = Button("オッズ", ToolIcons.OddsTable(icon),
            "このレースのオッズ（単複・枠連・馬連・馬単・ワイド・三連複・三連単と人気順）を別ウィンドウで開きます",
            () => _main.ShowOdds(RaceCode));
        // A split-button variant of the odds button: its main part opens the same odds window, and
        // its drop-down offers the external visualizer. Both odds buttons are added to the
        // toolbar.
        _btnShowOddsSplit = new ToolStripSplitButton("オッズ", ToolIcons.OddsTable(icon))
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = _btnShowOdds.ToolTipText + "（▼で Jv Odds Visualizer で開きます）",
        };
        _btnShowOddsSplit.ButtonClick += (_, _) => _main.ShowOdds(RaceCode);
        _btnShowOddsSplit.DropDownItems.Add(With(
            new ToolStripMenuItem("Jv Odds Visualizer で開く", null, (_, _) => JvOddsVisualizerLauncher.Open(this, RaceCode))
            {
                ToolTipText = "このレースを Jv Odds Visualizer で開きます（オッズを取得してから開きます。起動していなければ起動します）",
            }, ToolIcons.OpenOddsVisualizer));
        // Runs once now and again each time options are saved, so the odds buttons follow the
        // current options without reopening the form.
        UpdateOddsButton();
        _main.OptionsSaved += UpdateOddsButton;
        var btnBaken = Button("馬券", ToolIcons.Baken(icon), "このレースの馬券（買い目）を入力する画面を別ウィンドウで開きます（発走のあとでも入力できます）",
            () => _main.ShowBaken(RaceCode));
        var btnCourse = Button("コース", ToolIcons.Course(icon), "このレースのコースの説明と競馬場特徴量（直線・高低差など）を別ウィンドウで開きます",
            () => _main.ShowCourse(_denma!));
        var btnCourseStats = Button("統計", ToolIcons.CourseStats(icon),
            "このレースのコースの統計（4角通過・脚質別・枠番＋脚質・馬番別）を別ウィンドウで開きます",
            () => _main.ShowCourseStats(RaceCode));
        var btnKaisai = Button("開催", ToolIcons.KaisaiAnalysis(icon),
            "この競馬場の当日・今開催の傾向（枠・脚質・位置取り、勝っている騎手・種牡馬）を別ウィンドウで開きます",
            () => _main.ShowKaisaiAnalysis(RaceCode.RaceDate, RaceCode.Place.Code, _denma?.Race?.Track.IsDirt == true));
        var btnSameCondition = Button("同条件", ToolIcons.SameCondition(icon),
            "このレースと同じ条件（競馬場・距離・クラス・牝馬限定）の、このレースの日から2年前までの" +
            "レースを、レース検索の画面に表示します（馬場が確定していなければ馬場は条件に含めない）",
            () => _main.ShowRaceSearch(RaceSearchCondition.SameAs(_denma!.Race!)));
        _btnSameName = Button("同レース", ToolIcons.SameName(icon), SameNameTip,
            () => _main.ShowRaceSearch(RaceSearchCondition.SameName(_denma!.Race!)!));
        var btnHistory = Button("戦歴", ToolIcons.History(icon), "出走馬すべての、このレースの日より前の戦歴を、レース馬検索の画面に表示します" +
                                               "（馬番順に、馬ごとに新しいレースから）", ShowPastRaces);
        var btnTaisen = Button("対戦", ToolIcons.Taisen(icon),
            "出走馬のうち2頭以上が一緒に走った過去のレースと、そのときの着順を別ウィンドウで開きます",
            () => _main.ShowTaisen(_denma!));
        _btnPosition = Button("位置取り", ToolIcons.CornerPosition(icon),
            "コーナーごとの位置取り（先頭からの馬身差・内から何頭目）を図にして別ウィンドウで開きます",
            () => _main.ShowCornerPosition(_denma!));
        _btnNextRace = Button("次走成績", ToolIcons.NextRace(icon),
            "出走馬すべての次走（このレースの次に出走したレース）とその結果を別ウィンドウで開きます（次走で好走した馬が多ければレベルの高いレース）",
            () => _main.ShowNextRace(_denma!));
        var btnBreakdown = Button("内訳", ToolIcons.Breakdown(icon),
            "選択中の馬の予測の内訳（どの特徴量がどれだけ効いたか。SHAP 値）を別ウィンドウで開きます",
            () => _main.ShowPredictionBreakdown(_denma!, EntriesTab.Of(CurrentGridOrNull)?.CurrentUma));
        var btnKetto = Button("血統", ToolIcons.Ketto(icon), "1番の馬の血統表（5代）を別ウィンドウで開きます（前の馬・次の馬で同じレースの出走馬へ移れます）",
            () =>
            {
                // The pedigree window opens only when the first runner has a non-empty FCode;
                // otherwise the click does nothing.
                var first = _denma?.RaceUmaList.FirstOrDefault();
                if (first is { FCode: not "" })
                {
                    _main.ShowKettoTable(_denma!);
                }
            });
        var btnShoubufuku = Button("勝負服", ToolIcons.Shoubufuku(icon),
            "出走馬の勝負服を別ウィンドウで開きます（画像は JRA-VAN から取得します）", OpenRaceShoubufuku);
        _btnColumns = ToolBars.AsColumns(new ToolStripDropDownButton("表示", ToolIcons.ColumnVisibility(icon))
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = "選択中のタブの表に表示する列を選択します・出馬表に表示するタブをオプションで選択します",
        });
        _itemColumns = With((ToolStripMenuItem)_btnColumns.DropDownItems.Add("表示する列（このタブ）...", null,
            (_, _) => EditTabColumns()), ToolIcons.ColumnSettings);
        With(_btnColumns.DropDownItems.Add("表示するタブ...", null, (_, _) => EditPages()), ToolIcons.Tabs);
        _btnColumns.DropDownItems.Add(new ToolStripSeparator());
        var addUserTab = With((ToolStripMenuItem)_btnColumns.DropDownItems.Add("ユーザー定義タブを追加...", null,
            (_, _) => _ = AddUserPage()), ToolIcons.Add);
        addUserTab.ToolTipText = $"ほかのタブの列を選択して並べたタブを追加します（{PastCount}つまで）";
        var editUserTab = With((ToolStripMenuItem)_btnColumns.DropDownItems.Add("このタブを編集...", null,
            (_, _) => _ = EditTabColumns(includeDefaults: true)), ToolIcons.Edit);
        var removeUserTab = With((ToolStripMenuItem)_btnColumns.DropDownItems.Add("このタブを削除", null,
            (_, _) => RemoveUserTabCurrent()), ToolIcons.Delete);
        // Visibility is recomputed each time the menu opens, so it reflects the tab selected at
        // that moment. Add is hidden once the user-tab count reaches PastCount; edit and delete
        // show only on a user-defined tab.
        _btnColumns.DropDownOpening += (_, _) =>
        {
            var user = tabs.SelectedTab?.Tag is UserTab;
            addUserTab.Visible = UserPageCount < PastCount;
            editUserTab.Visible = user;
            removeUserTab.Visible = user;
        };
        var btnMovie = new ToolStripDropDownButton("動画", ToolIcons.Video(icon))
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = "このレースの動画（JRA-VAN のレース映像）を Edge で開きます",
        };
        foreach (var (kind, name) in PrcMovie.Kinds)
        {
            var item = btnMovie.DropDownItems.Add(name, null, (_, _) => OpenMovie(kind));
            With(item, ToolIcons.PlayVideo);
        }
        var web = new ToolStripDropDownButton("Web", ToolIcons.Globe(icon))
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = "このレースのページ（netkeiba・JRA公式結果・競馬ブック）・競馬場のコース紹介（JRA公式）を Edge で開きます",
        };
        foreach (var (site, name) in RaceWebLink.Sites)
        {
            var item = web.DropDownItems.Add(name, null, (_, _) => OpenWeb(site));
            With(item, ToolIcons.WebPage);
        }
        // The web menu's items are rebuilt each time it opens, on top of the fixed site entries
        // added above.
        web.DropDownOpening += (_, _) => BuildWebItems();
        // Race navigation buttons call back into NavigateTo, so moving between races reuses this
        // form rather than opening a new one.
        _raceNav = new RaceNavButtons(_main, _nav, icon, NavigateTo);
        var excelMenu = ToolBars.ExportMenu(_nav, "出馬表をファイルに保存します・JSON にしてクリップボードにコピーします",
            ("Excel（全タブ）", ToolIcons.Excel, () => Export(true, true)),
            ("Excel（このタブ）", ToolIcons.Excel, () => Export(true, false)),
            ("CSV（このタブ）", ToolIcons.Csv, () => Export(false, false)),
            ("JSON（クリップボードへ）", ToolIcons.Clipboard, CopyJson),
            ("JSON（ファイルへ）", ToolIcons.Json, SaveJson),
            ("競馬新聞（PDF）", ToolIcons.Pdf, () => SaveShinbun(false)),
            ("競馬新聞・縦書き（PDF）", ToolIcons.Pdf, () => SaveShinbun(true)));
        _nav.Items.AddRange(new ToolStripItem[]
        {
            _btnOdds, _btnShowOdds, _btnShowOddsSplit, btnBaken, btnCourse, btnCourseStats, btnKaisai,
            btnSameCondition, _btnSameName, btnHistory, btnTaisen, btnBreakdown, btnKetto, btnShoubufuku,
            btnMovie, web, _btnColumns, new ToolStripSeparator(),
        });
        _nav.Items.AddRange(_raceNav.Items);
        _nav.Items.Add(excelMenu);
        // These items go in before the export menu, and the index is bumped after each insert so
        // they keep their order: a separator, the logic tools, then position and next-race. They
        // land after the race navigation items.
        var logicAt = _nav.Items.IndexOf(excelMenu);
        foreach (var item in new ToolStripItem[] { new ToolStripSeparator() }
                     .Concat(LogicToolItems()).Append(_btnPosition).Append(_btnNextRace))
        {
            _nav.Items.Insert(logicAt++, item);
        }

        Controls.Add(_nav);
    }

    /// <summary>出走馬すべての、このレースの日より前の戦歴を、レース馬検索の画面に表示する。</summary>
    private void ShowPastRaces()
    {
        // The pattern both rejects a null or empty runner list and binds the list for use below.
        if (_entries is not { Count: > 0 } runners)
        {
            return;
        }

        // The condition covers every runner's horse code and is limited to races before this
        // race's date.
        var condition = RaceUmaSearchCondition.ForPastRaces(runners.Select(e => e.UmaCode), RaceCode.RaceDate);
        _main.ShowRaceUmaSearch(condition);
    }

    /// <summary>動画（JRA-VAN のレース映像）を Edge で開く。</summary>
    private void OpenMovie(PrcMovieKind kind)
    {
        RaceMenu.OpenMovie(_main, RaceCode, kind, this);
    }

    /// <summary>このレースのページ（外部サイト）を Edge で開く。</summary>
    private void OpenWeb(RaceWebSite site)
    {
        var url = RaceWebLink.BuildUrl(RaceCode, site);
        // A null URL means no page can be built for this race and site, so nothing is opened.
        if (url == null)
        {
            return;
        }

        try
        {
            BrowserLauncher.Open(url);
        }
        catch (Win32Exception e)
        {
            _main.SetStatus("ページを開けませんでした: " + e.Message);
        }
    }

    /// <summary>
    /// Saves the tables as Excel or CSV. With all false, only the selected tab is exported; CSV
    /// always writes just the first table, so it only follows a single-tab export. For example, CSV
    /// on a tab named 基本 suggests the file name 出馬表_{date}_{race}_基本.csv.
    /// </summary>
    private void Export(bool excel, bool all)
    {
        if (_denma == null)
        {
            return;
        }

        // Passing null asks for every visible tab; passing the selected tab restricts the export
        // to it.
        var tables = ExportTables(all ? null : tabs.SelectedTab);
        if (tables.Count == 0)
        {
            _main.SetStatus("出力する表がありません");
            return;
        }

        // For a single-tab export the tab's name becomes an extra condition line and the file-name
        // suffix; for all tabs neither gets a tab name.
        var condition = ExportCondition(all ? null : tables[0].Name);
        var defaultFileName = ExportFileName(all ? null : tables[0].Name);
        var saved = excel
            ? ExcelSave.Run(this, "出馬表を保存", defaultFileName + ".xlsx",
                file => TableExport.SaveExcel(file, condition, tables))
            : OutputFileSave.Run(this, "出馬表を保存", "CSV (*.csv)|*.csv", "Excel", defaultFileName + ".csv",
                file => TableExport.SaveCsv(file, condition, tables[0]));
        // A null result means the dialog was cancelled or nothing was saved, so no status is
        // shown.
        if (saved != null)
        {
            _main.SetStatus(saved + " に保存しました");
        }
    }

    /// <summary>書き出す表。<paramref name="page"/> を指定したときはそのタブの表だけ、指定しないときは
    /// 表示しているタブすべての表を、タブの順に。</summary>
    private List<Table> ExportTables(TabPage? page)
    {
        // A single page is used as given; otherwise every tab that IsTabHidden does not exclude is
        // collected.
        var pages = page != null
            ? new List<TabPage> { page }
            : tabs.TabPages.Cast<TabPage>().Where(p => !IsTabHidden(p)).ToList();
        if (page == null)
        {
            // Only the all-tabs case is sorted, into the tab order that TabOrderComparison
            // defines, so the workbook's sheets follow it.
            pages.Sort(TabOrderComparison());
        }

        var tables = new List<Table>();
        foreach (var tabPage in pages)
        {
            // Tabs without an OddsGrid contribute nothing.
            var grid = tabPage.Controls.OfType<OddsGrid>().FirstOrDefault();
            if (grid == null)
            {
                continue;
            }

            var cells = grid.ToRows(true);
            // A grid whose rows are all fixed header rows has no data and is skipped, so `tables`
            // may end up empty.
            if (cells.Length > grid.FixedRows)
            {
                tables.Add(new Table(tabPage.Text, cells, grid.FixedRows));
            }
        }

        return tables;
    }

    /// <summary>保存するファイルに書く条件（出馬表・日付とレース・レース名）。<paramref name="tab"/> 指定のとき
    /// はタブ名も 1 行にする。</summary>
    private List<string> ExportCondition(string? tab)
    {
        // The first line is a fixed title, the second is the formatted date and the race display
        // joined by a space.
        var condition = new List<string> { "出馬表", RaceHistoryColumns.FormatDate(RaceCode.RaceDate) + " " + RaceCode.ToDisplay() };
        var raceName = _denma?.Race?.RaceName;
        // The race name line is added only when the race is loaded and has a non-empty name.
        if (!string.IsNullOrEmpty(raceName))
        {
            condition.Add(raceName);
        }

        if (tab != null)
        {
            condition.Add(tab);
        }

        return condition;
    }

    /// <summary>
    /// The whole name is passed through FileNames.Safe; with no tab the suffix is 全タブ.
    /// </summary>
    private string ExportFileName(string? tab) => FileNames.Safe($"出馬表_{RaceCode.RaceDate}_{RaceCode.ToDisplay()}_{tab ?? "全タブ"}");

    /// <summary>画面を出さずに、指定のレース・タブ（null なら全タブ）の表・保存するファイルに書く条件・
    /// ファイル名を得る。指定のタブが無ければ表は空。</summary>
    internal static (List<Table> Tables, List<string> Condition, string FileName) BuildExport(FormMain main, RaceCode raceCode, string? tab)
    {
        // A form that is never shown: it is loaded with Reload so its tabs and grids hold this
        // race's data, then read with the same export helpers.
        var form = new FormEntries(main, raceCode, null);
        try
        {
            form.Reload();
            // The tab is matched by exact caption text; a null tab means all visible tabs.
            var page = tab == null
                ? null
                : form.tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text == tab);
            // When a named tab is not found, the tables list is empty and the condition and file
            // name are null, so callers must check the table count before using them.
            return tab != null && page == null
                ? (new List<Table>(), null!, null!)
                : (form.ExportTables(page), form.ExportCondition(tab), form.ExportFileName(tab));
        }
        finally
        {
            // Runs even if Reload or the export throws, so the temporary form is always detached
            // and disposed.
            form.DetachEvents();
            form.Dispose();
        }
    }

    /// <summary>出馬表を JSON でクリップボードにコピーする。</summary>
    private void CopyJson()
    {
        if (_denma == null)
        {
            return;
        }

        // Uses the same JSON builder as SaveJson, so the clipboard and file contents match.
        Clipboard.SetText(_main.Services.DenmaText.BuildJson(_denma));
        _main.SetStatus(RaceCode.ToDisplayWithDate() + " の出馬表を JSON でクリップボードにコピーしました");
    }

    /// <summary>出馬表を JSON でファイルに保存する。</summary>
    private void SaveJson()
    {
        if (_denma == null)
        {
            return;
        }

        // The default name matches the table export's naming without the tab suffix.
        var defaultFileName = FileNames.Safe("出馬表_" + RaceCode.RaceDate + "_" + RaceCode.ToDisplay()) + ".json";
        var json = _main.Services.DenmaText.BuildJson(_denma);
        var saved = OutputFileSave.Run(this, "出馬表を JSON で保存", "JSON (*.json)|*.json", "JSON を開くアプリ",
            defaultFileName, file => File.WriteAllText(file, json, new UTF8Encoding(false)));
        if (saved != null)
        {
            _main.SetStatus(saved + " に保存しました");
        }
    }

    /// <summary>出馬表を競馬新聞風の PDF に書き出す。</summary>
    /// <param name="tate">true なら縦書きにする。</param>
    private void SaveShinbun(bool tate)
    {
        if (_denma == null)
        {
            return;
        }

        var label = tate ? "競馬新聞・縦書き" : "競馬新聞";
        var defaultFileName = $"{(tate ? "競馬新聞_縦" : "競馬新聞")}_{RaceCode.RaceDate}_{RaceCode.ToDisplay()}.pdf";
        var saved = OutputFileSave.Run(this, label + "（PDF）を保存", "PDF (*.pdf)|*.pdf", "PDF閲覧ソフト", defaultFileName,
            file =>
            {
                // The same dialog and callback serve both layouts; only the printer class differs.
                if (tate)
                {
                    ShinbunTatePrinter.SavePdf(_denma!, file);
                }
                else
                {
                    ShinbunPrinter.SavePdf(_denma!, file);
                }
            });
        if (saved != null)
        {
            _main.SetStatus(saved + " に競馬新聞を保存しました（ファイルは少し遅れてできます）");
        }
    }

    /// <summary>
    /// Refreshes the toolbar for the race now loaded; run after each reload, because a race can
    /// change between having and lacking results.
    /// </summary>
    private void ReloadNav()
    {
        var race = _denma?.Race;
        // The position chart needs both a confirmed result and corner passing orders; next-race
        // needs only a confirmed result.
        _btnPosition.Visible = race is { DataKubun.HasResult: true, CornerOrders.Length: > 0 };
        _btnNextRace.Visible = race is { DataKubun.HasResult: true };
        // レース名の無いレースでは押せない。
        _btnSameName.Enabled = RaceSearchCondition.SameName(race) != null;
        // The tooltip switches to an explanation while the button is disabled.
        _btnSameName.ToolTipText = _btnSameName.Enabled ? SameNameTip : "レース名の無いレースでは使用できません";
        _raceNav.Reload(RaceCode);
    }

    /// <summary>外部から指定したレースへ切り替える。</summary>
    internal void NavigateForShot(RaceCode target) => NavigateTo(target);

    /// <summary>別のレースへ切り替える。すでに開いている同じレースの出馬表があれば、新しく開くのではなく
    /// その前へ出す。</summary>
    private void NavigateTo(RaceCode target)
    {
        // Navigating to the race already shown does nothing.
        if (target.Value == RaceCode.Value)
        {
            return;
        }

        // If another open entries form already shows the target race, that form is brought forward
        // and this one keeps its current race.
        var existing = _main.MdiChildren.OfType<FormEntries>()
            .FirstOrDefault(f => f != this && f.RaceCode.Value == target.Value);
        if (existing != null)
        {
            existing.Activate();
            return;
        }

        RaceCode = target;
        // Selections in every grid on every tab are cleared before loading, so rows picked for the
        // previous race do not stay selected for the new one.
        foreach (TabPage page in tabs.TabPages)
        {
            foreach (var grid in page.Controls.OfType<OddsGrid>())
            {
                grid.ClearSelection();
            }
        }

        // The wait cursor is reset in finally, so it is cleared even if Reload throws.
        UseWaitCursor = true;
        try
        {
            Reload();
        }
        finally
        {
            UseWaitCursor = false;
        }

        // After reloading, the window height is refitted to the new content and focus returns to
        // the current grid.
        FitHeightToContent();
        ActiveControl = CurrentGrid;
    }

    /// <summary>結果タブの列グループ（RA/PR・各モデルの指数・このレースの RI・FI・LI・過去走の RI）。</summary>
    internal static EntriesColumnGroup[] ResultColumnGroups()
    {
        // Group 0 is RA/PR. Each entry in ResultModels becomes one model group from index 1,
        // followed by this race's RI/FI/LI and then the past-run RI. ResultCellText and the
        // PastRun hook in AddResultTab rely on these positions.
        var groups = new List<EntriesColumnGroup>
        {
            new("RA/PR", new[] { new GridColumn("RA", 5, HorizontalAlignment.Right), new GridColumn("PR", 5, HorizontalAlignment.Right) },
                null, "te9s0shm", EntriesColumnGroup.Ids("siipwa2n", "x4i8u7sl")),
        };
        groups.AddRange(ResultModels.Select(m => new EntriesColumnGroup(
            m.Item1, ModelColumns(), m.Item3, m.Item4, EntriesColumnGroup.Ids("fbg20qfy", "ot1j3qsc"))));
        groups.Add(new("このレースの RI・FI・LI",
            new[]
            {
                new GridColumn("RI", 4, HorizontalAlignment.Right), new GridColumn("FI", 4, HorizontalAlignment.Right),
                new GridColumn("LI", 4, HorizontalAlignment.Right), new GridColumn("更", ColWidth.Full(1), HorizontalAlignment.Center),
            },
            null, "v4r91d1e", EntriesColumnGroup.Ids("h0x9wjhp", "qdnwwmrw", "dzo8v1cb", "phba6bf1")));
        // One column per past run, labelled 1走 up to PastCount走.
        groups.Add(new("過去走の " + RiKinds.Name(RiKind.Ri),
            Enumerable.Range(1, PastCount).Select(i => new GridColumn($"{i}走", 4, HorizontalAlignment.Right)).ToArray(),
            null, "hmt07o4m", EntriesColumnGroup.PastRunColumnIds));
        return groups.ToArray();
    }

    private void AddResultTab()
    {
        // The grid is kept in `_resultGrid` so ReloadResultTab can hide it when the race has no
        // result.
        var grid = _resultGrid = AddPage(ResultTab);
        _resultTab = new EntriesTab(
            grid,
            ResultColumnGroups(),
            ResultCellText,
            OpenUma,
            EntriesLeft.Result,
            ByChakujun,
            null,
            true,
            null,
            null,
            (h, group, item) => group == 8 ? PastRun(h, item) : null)
        {
            TabId = ResultTabId,
        };
        // 結果タブの下にレースのタイム。
        _resultExtras = new RaceTimeBar { Dock = DockStyle.Bottom };
        // The time bar and the pending label share the grid's parent; ReloadResultTab shows either
        // the grid and the bar, or the label alone.
        grid.Parent.Controls.Add(_resultExtras);
        // 確定していないレースでは、表の代わりに注記を出す。
        _resultPending = new Label
        {
            Dock = DockStyle.Fill, Text = "このレースはまだ確定していません", TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false,
            Visible = false,
        };
        grid.Parent.Controls.Add(_resultPending);
    }

    private void ReloadResultTab(Race? race)
    {
        // A null race counts as having no result, so the pending note is shown.
        var hasResult = race is { DataKubun.HasResult: true };
        _resultGrid.Visible = hasResult;
        _resultExtras.Visible = hasResult;
        _resultPending.Visible = !hasResult;
        // The tab and time bar are refreshed even while hidden, so they are current once the race
        // is confirmed.
        _resultTab.Reload(_entries, null);
        _resultExtras.SetRace(race);
    }

    /// <summary>
    /// Maps a result-tab cell by group index. In group 0, item 0 is the rating and item 1 is the
    /// page rank. Groups 1 through 6 read ResultModels[group - 1], and item 0 selects that model's
    /// first column. Group 7 is this race's own index, and any higher group is the past-run RI with
    /// `item` as the run position. This lines up only while ResultModels supplies six groups.
    /// </summary>
    private string ResultCellText(RaceUma h, int group, int item, ref CellStyle style) =>
        group switch
        {
            0 => item == 0 ? EntriesTab.RatingText(h, ref style) : EntriesTab.PagerankText(h, ref style),
            < 7 => EntriesTab.ModelText(h, ResultModels[group - 1].Item2, item == 0, ref style),
            7 => OwnIndexText(h, item, ref style),
            _ => PastRiResultText(h, RiKind.Ri, item, ref style),
        };
}
