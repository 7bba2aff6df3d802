/*
 * Provides a top-docked tool strip: a date picker between previous and next buttons, then a status
 * label. Any change to the picker raises `DateChanged`, whether the user made it or `MoveDate`
 * did. `MoveDate` gets the adjacent date from the injected neighbor function, or from the race
 * service when none was given. If there is no adjacent date, the status shows a message instead.
 * Callers can append their own items after a separator.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>開催日ツールバー。日付の選択と前後の開催日への移動を受け持つ。</summary>
internal sealed class RaceDateBar : ToolStrip
{
    public event Action? DateChanged;

    private readonly FormMain _main;
    private readonly DateTimePicker _date = new JvMlKeiba.Controls.DatePicker
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy/MM/dd (ddd)",
    };
    private readonly ToolStripLabel _status = ToolBars.Status();
    /// <summary>前後の日付を求める関数。null の時はサービスの開催日検索を使う。</summary>
    private readonly Func<string, bool, string>? _neighbor;
    private readonly string _unit;

    /// <summary>アイコンの辺(DPI に合わせた 24px 相当)。</summary>
    public int IconSize { get; }

    public RaceDateBar(FormMain main, string raceDate, Func<string, bool, string>? neighbor = null, string unit = "開催日")
    {
        _main = main;
        _neighbor = neighbor;
        _unit = unit;
        Dock = DockStyle.Top;
        GripStyle = ToolStripGripStyle.Hidden;
        ToolBars.KeepEnds(this);
        Renderer = new FlatToolStripRenderer();

        // At 144 DPI this gives 24 × 1.5 = 36 px.
        IconSize = (int)Math.Round(24 * DeviceDpi / 96d);
        ImageScalingSize = new Size(IconSize, IconSize);
        // Sized from a sample date string, plus the scroll-bar width and 16 px, so the full custom
        // format fits.
        _date.Width = TextRenderer.MeasureText("2026/12/31 (水)", _date.Font).Width
            + SystemInformation.VerticalScrollBarWidth + 16;
        _date.Value = Date8.Parse(raceDate);
        _date.ValueChanged += (_, _) => DateChanged?.Invoke();

        var prev = new ToolStripButton("前の" + unit, ToolIcons.Prev(IconSize), (_, _) => MoveDate(false))
        {
            DisplayStyle = ToolStripItemDisplayStyle.Image,
        };
        var next = new ToolStripButton("次の" + unit, ToolIcons.Next(IconSize), (_, _) => MoveDate(true))
        {
            DisplayStyle = ToolStripItemDisplayStyle.Image,
        };
        Items.AddRange(new ToolStripItem[]
        {
            prev,
            new ToolStripControlHost(_date) { Margin = new Padding(2, 1, 2, 1) },
            next,
            _status,
        });
    }

    /// <summary>選択中の開催日(yyyyMMdd)。</summary>
    public string RaceDate => Date8.ToDate8(_date.Value);

    /// <summary>日付の右に操作ボタンの区切りを置いて並べる。</summary>
    public void AddItems(params ToolStripItem[] items)
    {
        Items.Add(new ToolStripSeparator());
        Items.AddRange(items);
    }

    /// <summary>出力メニューを追加する。</summary>
    public void AddExport(string toolTip,
        params (string Text, bool Enabled, Action Run)[] items) => Items.Add(ToolBars.ExportMenu(this, toolTip, items));

    public void SetStatus(string text) => _status.Text = text;

    private void MoveDate(bool forward)
    {
        // A neighbor function passed to the constructor always takes precedence over the service
        // lookup.
        var date = _neighbor != null
            ? _neighbor.Invoke(RaceDate, forward)
            : _main.Services.Race.GetNeighborRaceDate(RaceDate, forward, true, true);
        // With no adjacent date, the picker keeps its value and the status reads, for example,
        // "次の開催日はありません", using the unit name given to the constructor.
        if (date == null)
        {
            _status.Text = (forward ? "次の" : "前の") + _unit + "はありません";
            return;
        }
        // Setting the value raises `DateChanged` through the `ValueChanged` handler.
        _date.Value = Date8.Parse(date);
    }
}
