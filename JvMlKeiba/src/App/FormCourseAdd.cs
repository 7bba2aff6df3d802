/*
 * Dialog that collects a racecourse, a track and a distance, and builds a CourseKey from them when
 * OK is pressed. The place list covers codes 01 to 10. The track list holds each code from 10 to
 * 26 that Track accepts. OnOkClick maps the selected indexes back to codes, so each list's order
 * must match its code sequence.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>コースのコード（競馬場 + トラック + 距離）を指定するダイアログ</summary>
public sealed class FormCourseAdd : Form
{
    /// <summary>
    /// Keeps its default value unless OK was pressed.
    /// </summary>
    public CourseKey Course { get; private set; }

    private readonly ComboBox _place;
    private readonly ComboBox _track;
    private readonly NumericUpDown _kyori;

    public FormCourseAdd()
    {
        Text = "コースを追加";
        AppIcon.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _place = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        // Item i stands for place code i+1 padded to two digits.
        foreach (var c in Enumerable.Range(1, 10).Select(i => i.ToString("00", CultureInfo.InvariantCulture)))
            _place.Items.Add(new Place(c).ToS());
        _place.SelectedIndex = 0;

        _track = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        // Items follow the order of TrackCodes so the selected index can index that array
        // directly.
        foreach (var c in TrackCodes) _track.Items.Add(c + " " + new Track(c).ToS());
        _track.SelectedIndex = 0;

        _kyori = new NumericUpDown
        {
            Minimum = 800, Maximum = 4000, Increment = 100, Value = 1600, Width = 90,
        };

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        // The handler sets Course before the button's DialogResult closes the dialog.
        ok.Click += OnOkClick;
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, AutoSize = true };
        AcceptButton = ok;
        CancelButton = cancel;

        var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10), Dock = DockStyle.Fill };
        AddRow("競馬場", _place, ref table);
        AddRow("トラック", _track, ref table);
        AddRow("距離（m）", _kyori, ref table);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        // An empty label fills the first column so the buttons land in the second.
        table.Controls.Add(new Label());
        table.Controls.Add(buttons);
        Controls.Add(table);
    }

    /// <summary>
    /// Codes that Track rejects are left out, so the list can hold fewer than 17 entries.
    /// </summary>
    private static readonly string[] TrackCodes =
        [.. Enumerable.Range(10, 17).Select(i => i.ToString(CultureInfo.InvariantCulture))
            .Where(c => new Track(c).HasValue)];

    private void OnOkClick(object? s, EventArgs e)
    {
        // For example, the third place, the first track and 1600 m give "03", TrackCodes[0] and
        // "1600".
        Course = new CourseKey(
            (_place.SelectedIndex + 1).ToString("00", CultureInfo.InvariantCulture),
            TrackCodes[_track.SelectedIndex],
            ((int)_kyori.Value).ToString("0000", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Each call fills one two-column row, with the label first and then the input.
    /// </summary>
    private static void AddRow(string label, Control c, ref TableLayoutPanel table)
    {
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 8, 3) });
        table.Controls.Add(c);
    }
}
