/*
 * Shows one race's course description as selectable read-only text, under a course header and a
 * toolbar. The toolbar opens a race-horse search for the same course, edits the course
 * characteristics in a modal dialog, or opens the JRA course page in a browser. Each button is
 * enabled only when the race and the data it needs are present. After an edit, the characteristics
 * are read back and the header is redrawn from the race object. OnLoad widens the window so the
 * header fits on one line.
 */
using System.ComponentModel;
using JvMlKeiba.Domain;
using JvMlKeiba.Dto;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>「コース」画面。コースの説明を表示する</summary>
public sealed class FormCourse : Form
{
    public RaceCode RaceCode { get; }
    private readonly FormMain _main;
    private readonly Domain.Entities.Race? _race;
    private readonly RaceHeader _header = new();
    private readonly TextBox _description = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        WordWrap = true,
        ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.None,
        TabStop = false,
    };

    public FormCourse(FormMain main, Denma denma)
    {
        _main = main;
        RaceCode = denma.RaceCode;
        AppIcon.Apply(this);
        _race = denma.Race;
        Text = WindowTitle.Race("コース", denma.RaceCode, _race);
        _header.SetCourse(_race);

        // 説明は太い文字は避け、文字を選択してコピーできるよう読み取り専用のテキストボックスにする
        _description.Font = FontCache.Of(Font.FontFamily.Name, Font.SizeInPoints + 1f, FontStyle.Regular, GraphicsUnit.Point);
        _description.Text = DescriptionText(_race?.CourseDescription);
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 8, 8) };
        // The panel and text box share the window colour so the padding around the text blends in.
        _description.BackColor = panel.BackColor = SystemColors.Window;
        panel.Controls.Add(_description);
        Controls.Add(panel);
        // Header and toolbar are added after the fill panel so they dock to the top first; the
        // toolbar, added last, ends up above the header.
        Controls.Add(_header);
        Controls.Add(BuildToolBar());
    }

    /// <summary>戦歴（このコース＝競馬場・トラック・距離が同じレースの出走馬）・編集・コース紹介（JRA 公式のコース案内ページ）のボタンを持つツールバー</summary>
    private ToolStrip BuildToolBar()
    {
        var tool = ToolBars.Create(this);
        var size = ToolBars.IconSize(tool);
        var history = ToolBars.Button("戦歴",
            ToolIcons.History(size),
            "このコース（競馬場・トラック・距離が同じ。内回り・外回りも区別する）の過去のレースの出走馬を、レース馬検索の画面に表示します",
            () => _main.ShowRaceUmaSearch(Domain.RaceUmaSearchCondition.ForCourse(_race!)));
        var edit = ToolBars.Button("編集",
            ToolIcons.Edit(size),
            "このコースの特徴（直線・高低差・直線高低差・1角まで・芝スタート）を編集します",
            EditCharacteristics);
        var website = ToolBars.Button("コース紹介",
            ToolIcons.WebPage(size),
            "この競馬場のコース紹介（JRA 公式。コース図・高低断面図）を Edge で開きます",
            OpenCoursePage);
        website.Enabled = _race != null &&
                          Domain.RaceWebLink.BuildUrl(_race.RaceCode, Domain.RaceWebSite.JraCourse) != null;
        // Search and edit both need a race with a non-empty course summary.
        history.Enabled = edit.Enabled = _race != null && _race.CourseSummary != "";
        // 特徴の編集は JRA のコースに限る
        edit.Enabled &= _race != null && _race.RaceCode.Place.IsJra;
        tool.Items.AddRange([history, edit, website]);
        return tool;
    }

    /// <summary>このコースの特徴を編集する。決定したら画面の表示（特徴）を更新する</summary>
    private void EditCharacteristics()
    {
        var svc = _main.Services.CourseCharacteristics;
        using var form = new FormCourseCharacteristicsEdit(svc, Domain.Entities.CourseKey.Of(_race!));
        form.ShowDialog(this);
        // A dialog closed without changes leaves the header as it is.
        if (!form.Changed) return;
        // The characteristics are re-read for this race's date and course key and stored on the
        // race before the header redraws from it.
        _race!.CourseCharacteristics = svc.GetByRaceDate(_race.RaceCode.RaceDate, Domain.Entities.CourseKey.Of(_race));
        _header.SetCourse(_race);
    }

    /// <summary>このレースのコースについて JRA が公開している案内ページを開く（コース図・高低断面図）</summary>
    private void OpenCoursePage()
    {
        var url = Domain.RaceWebLink.BuildUrl(_race!.RaceCode, Domain.RaceWebSite.JraCourse);
        // The button is disabled when no URL can be built, so this only guards against that case.
        if (url is null) return;
        // A browser that fails to start is reported on the main window's status bar instead of
        // raising an error.
        try { BrowserLauncher.Open(url); }
        catch (Win32Exception e) { _main.SetStatus("ページを開けませんでした: " + e.Message); }
    }

    /// <summary>コースの説明を整える。スクリーンショットモードでは内容を見せず、取得できていないときは理由を示す</summary>
    private static string DescriptionText(string? description)
    {
        // In screenshot mode the description is hidden whatever it holds.
        if (AppConfig.ScreenshotDir is not null) return "（スクリーンショットにはコースの説明を表示しません）";
        if (string.IsNullOrWhiteSpace(description))
            return "コースの説明がありません（JRA-VAN のコース情報を取得していないか、コース情報に無いコースです）";
        // Line endings are normalised so the multiline text box breaks each line correctly.
        return description.Trim().ReplaceLineEndings(Environment.NewLine);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // 上部の見出しが折り返さずに収まる横幅にする
        var frame = Width - ClientSize.Width;
        // The width is at least 760 logical units, or wider if the header needs it. For example, a
        // header of 900 plus a frame of 16 plus 8 gives 924.
        var want = Math.Max(LogicalToDeviceUnits(760),
            _header.GetPreferredSize(Size.Empty).Width + frame + LogicalToDeviceUnits(8));
        _main.FitChild(this, want, LogicalToDeviceUnits(420));

        // Leaves the caret at the start with nothing selected.
        _description.Select(0, 0);
    }
}
