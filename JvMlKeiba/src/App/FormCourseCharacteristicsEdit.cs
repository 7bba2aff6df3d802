/*
 * A modal dialog for editing one course's characteristics, where each base date has its own stored
 * row. The constructor builds the layout and calls LoadVersions, which fills the list and selects
 * an entry. Selecting an entry fires ShowVersion, which copies that row into the edit boxes. Save
 * checks each box with TryNumber, writes the record through the service, then reloads the list
 * with the saved date selected. Delete asks for confirmation, removes the selected row and
 * reloads. Changed becomes true after a successful save or delete and is never reset to false.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>コース説明と距離を基準日別に編集する（Python の UICourseCharacteristicsEdit）。
/// 基準日ごとに T_コースの行が別々にあり、T_レース側の基準日で使う行が決まる。</summary>
public sealed class FormCourseCharacteristicsEdit : Form
{
    private readonly CourseCharacteristicsService _service;
    /// <summary>
    /// Each item is a VersionItem, and the selected item decides which row the edit boxes show.
    /// </summary>
    private readonly ListBox _versions = new() { Dock = DockStyle.Fill, IntegralHeight = false };

    public CourseKey Course { get; }
    public bool Changed { get; private set; }

    private readonly TextBox _baseDate = new();
    private readonly TextBox _homestretch = NumberBox();
    private readonly TextBox _slope = NumberBox();
    private readonly TextBox _homestretchSlope = NumberBox();
    private readonly TextBox _firstCorner = NumberBox();
    private readonly TextBox _shibaStart = NumberBox();
    /// <summary>
    /// The description is read-only, is filled from the service, and is never written back by Save.
    /// </summary>
    private readonly TextBox _comment = new()
    {
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        WordWrap = true,
        ReadOnly = true,
    };
    private readonly Button _save = new() { Text = "保存", AutoSize = true };
    private readonly Button _delete = new() { Text = "この基準日を削除", AutoSize = true };
    private readonly Button _close = new() { Text = "閉じる", AutoSize = true, DialogResult = DialogResult.Cancel };
    /// <summary>
    /// Shows the outcome of the last successful save; UseMnemonic is off so an '&amp;' in the text
    /// is shown as typed.
    /// </summary>
    private readonly Label _result = new()
    {
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(3, 8, 12, 3),
        UseMnemonic = false,
    };

    private static TextBox NumberBox() => new() { TextAlign = HorizontalAlignment.Right };

    public FormCourseCharacteristicsEdit(CourseCharacteristicsService service, CourseKey course)
    {
        _service = service;
        Course = course;
        Text = WindowTitle.Of("コースの特徴", course.ToS());
        AppIcon.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        CancelButton = _close;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Widths come from text measured in the current font, so they scale with it. For example,
        // the base-date box is eight zeros wide plus two digit widths of padding.
        int Measure(string text) => TextRenderer.MeasureText(text, Font).Width;
        // フォントの倍率に応じて幅を測って決める（退化させない）。
        int pad = Measure("0");
        _baseDate.Width = Measure("00000000") + pad * 2;
        foreach (var box in new[] { _homestretch, _slope, _homestretchSlope, _firstCorner, _shibaStart })
            box.Width = Measure("-0000.00") + pad * 2;
        _comment.Size = new System.Drawing.Size(
            Measure(new string('永', 34)), Font.Height * 7);
        foreach (var button in new[] { _save, _delete, _close })
        {
            // Python のスタイルは padding (5, 2)。
            button.Padding = new Padding(pad, 2, pad, 2);
            // Every button is at least as wide as the close caption plus six digit widths, which
            // keeps the three buttons similar in width.
            button.MinimumSize = new System.Drawing.Size(Measure("閉じる") + pad * 6, 0);
        }

        // Adds a label, the input control and a note. With ColumnCount 3, each call fills exactly
        // one table row, so the order of the calls is the order of the rows.
        static void row(string label, Control box, string note, ref TableLayoutPanel fields)
        {
            fields.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
            });
            fields.Controls.Add(box);
            fields.Controls.Add(new Label
            {
                Text = note,
                AutoSize = true,
                ForeColor = System.Drawing.SystemColors.GrayText,
                Anchor = AnchorStyles.Left,
            });
        }

        var fields = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 3,
            // GroupBox の内側はタイトル枠の分インセットされるので、上端は 0。
            Padding = new Padding(pad, 0, 0, 0),
        };
        row("基準日", _baseDate, "YYYYMMDD。この日以降のレースに使用する", ref fields);
        row("直線", _homestretch, "m（必須）", ref fields);
        row("全体高低差", _slope, "m（必須）", ref fields);
        row("直線高低差", _homestretchSlope, "m（必須。上りは正、下りは負）", ref fields);
        row("1角まで", _firstCorner, "m（直線のレースは空）", ref fields);
        row("芝スタート", _shibaStart, "m（芝は空）", ref fields);
        // The description label takes the first column, and the text box spans the remaining two
        // columns.
        fields.Controls.Add(new Label { Text = "コース説明", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left });
        fields.Controls.Add(_comment);
        fields.SetColumnSpan(_comment, 2);

        var listGroup = new GroupBox
        {
            Text = "基準日",
            Dock = DockStyle.Fill,
            Width = Measure("0000/00/00") + SystemInformation.VerticalScrollBarWidth + pad * 4,
        };
        listGroup.Controls.Add(_versions);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Anchor = AnchorStyles.Right,
            WrapContents = false,
        };
        // The panel flows right to left, so the close button ends up rightmost and the result
        // label leftmost.
        buttons.Controls.AddRange(new Control[] { _close, _save, _delete, _result });

        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(pad),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, listGroup.Width));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.Controls.Add(listGroup, 0, 0);
        layout.Controls.Add(fields, 1, 0);
        layout.Controls.Add(buttons, 0, 1);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);

        // If nothing is selected, the cast yields null and ShowVersion returns without changing
        // the fields.
        _versions.SelectedIndexChanged += (_, _) =>
            ShowVersion((_versions.SelectedItem as VersionItem)?.Value);
        _save.Click += (_, _) => Save();
        _delete.Click += (_, _) => Delete();

        // With no date to reselect, the first row is selected, or the empty-course state is shown.
        LoadVersions(null);
    }

    private sealed record VersionItem(CourseCharacteristics Value)
    {
        /// <summary>
        /// The ListBox displays ToString, so each entry shows BaseDateS.
        /// </summary>
        public override string ToString() => Value.BaseDateS;
    }

    /// <summary>
    /// Rebuilds the list from the service every time. A null or unknown select value falls back to
    /// index 0, because FindIndex returns -1 and Math.Max lifts it to 0. Setting SelectedIndex
    /// fires SelectedIndexChanged, which shows that row.
    /// </summary>
    private void LoadVersions(string? select)
    {
        var versions = _service.GetAllByCourse(Course);
        _versions.Items.Clear();
        foreach (var c in versions)
            _versions.Items.Add(new VersionItem(c));
        if (versions.Count == 0)
        {
            // 直線・高低差・1角までが行ごと無い場合はモデルが作れずレースが学習対象に
            // ならないため、手入力で追加できるようにする。注釈がある場合はそれを初期表示する。
            ShowVersion(new CourseCharacteristics { BaseDate = "20100101", Course = Course });
            ClearValues();
            // There is no stored row, so delete is disabled until a save succeeds.
            _delete.Enabled = false;
            return;
        }
        _delete.Enabled = true;
        _versions.SelectedIndex =
            select == null ? 0 : Math.Max(0, versions.FindIndex(c => c.BaseDate == select));
    }

    private void ClearValues()
    {
        foreach (var box in new[] { _homestretch, _slope, _homestretchSlope, _firstCorner, _shibaStart })
            box.Text = "";
        // A null base date is passed because no row exists yet; if the service returns null, fixed
        // fallback text is shown.
        _comment.Text = _service.GetDescription(Course, null)
            ?? "（JRA-VAN のコース情報がありません）";
    }

    private void ShowVersion(CourseCharacteristics? c)
    {
        if (c == null) return;
        _baseDate.Text = c.BaseDate;
        _homestretch.Text = PyMath.Str(c.Homestretch);
        _slope.Text = PyMath.Str(c.Slope);
        _homestretchSlope.Text = PyMath.Str(c.HomestretchSlope);
        // Optional distances are shown as blank boxes when null, matching what TryNumber turns
        // back into null.
        _firstCorner.Text = c.FirstCornerKyori is { } und ? PyMath.Str(und) : "";
        _shibaStart.Text = c.ShibaStartKyori is { } shi ? PyMath.Str(shi) : "";
        // コース説明は基準日に関係なく同じ（T_距離注釈で繰り返し書かれている）。
        _comment.Text = _service.GetDescription(Course, c.BaseDate)
            ?? "（JRA-VAN のコース情報がありません）";
    }

    private void Save()
    {
        // The || chain stops at the first field that fails, which has already shown a warning and
        // taken focus. If every call succeeds, the three required values are non-null, which is
        // what the ! operators below depend on.
        if (!TryNumber(_homestretch, "直線", required: true, out var homestretch)
            || !TryNumber(_slope, "全体高低差", required: true, out var slope)
            || !TryNumber(_homestretchSlope, "直線高低差", required: true, out var homestretchSlope)
            || !TryNumber(_firstCorner, "1角まで", required: false, out var firstCorner)
            || !TryNumber(_shibaStart, "芝スタート", required: false, out var shibaStart))
            return;

        var c = new CourseCharacteristics
        {
            BaseDate = _baseDate.Text.Trim(),
            Course = Course,
            Homestretch = homestretch!.Value,
            Slope = slope!.Value,
            HomestretchSlope = homestretchSlope!.Value,
            FirstCornerKyori = firstCorner,
            ShibaStartKyori = shibaStart,
        };
        // This is checked before saving, since afterwards the date would always exist. It decides
        // between the "updated" and "added" message.
        var existed = _service.GetAllByCourse(Course).Any(v => v.BaseDate == c.BaseDate);
        // Save returns an error message or null. On an error the list is not reloaded, Changed
        // stays as it was, and the user's input is kept.
        if (_service.Save(c) is { } err)
        {
            MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Changed = true;
        // Reloading selects the saved date, so a newly added row appears selected.
        LoadVersions(c.BaseDate);
        _result.Text = existed
            ? $"基準日 {c.BaseDateS} の値を更新しました"
            : $"基準日 {c.BaseDateS} の行を追加しました";
    }

    private void Delete()
    {
        // With nothing selected there is nothing to delete.
        if ((_versions.SelectedItem as VersionItem)?.Value is not { } c) return;
        if (MessageBox.Show(this, $"基準日 {c.BaseDateS} の行を削除しますか？",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        _service.Delete(Course, c.BaseDate);
        Changed = true;
        // Passing null selects the first remaining row, or shows the empty state if the last row
        // was removed.
        LoadVersions(null);
    }

    /// <summary>数値でない値は保存できない（空欄は required でなければ null）。</summary>
    private bool TryNumber(TextBox box, string label, bool required, out double? value)
    {
        // An empty box yields null and counts as success only when the field is optional.
        value = null;
        var s = box.Text.Trim();
        if (s.Length == 0)
        {
            if (!required) return true;
            MessageBox.Show(this, label + "を入力してください。",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            box.Focus();
            return false;
        }
        // Parsing uses the invariant culture with NumberStyles.Float, so "-1.5" and "1e3" are
        // accepted, but "1,000" has no thousands flag and is rejected with the warning below.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            value = v;
            return true;
        }
        MessageBox.Show(this, label + "は数値で入力してください。",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        box.Focus();
        return false;
    }
}
