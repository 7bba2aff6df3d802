/*
 * Shows one race's details in a WinForms header: a table of three single-line rows, plus a
 * countdown chip to the right of the first row. Row 1 holds the race facts. Row 2 holds course,
 * weather, going, external odds and optional analysis. Row 3 holds payout chips. SetRace and
 * SetCourse rebuild rows 1 and 2 inside MdiRedraw.Freeze and Build, and they dispose the old
 * controls before adding new ones. SetHaraimodoshi rebuilds only row 3. The countdown depends on
 * the timer field and the stored race, so BuildCore stores the race before it calls
 * UpdateCountdown.
 */
using System.ComponentModel;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;

namespace JvMlKeiba.App;

/// <summary>
/// レース検索ウインドウの詳細ヘッダー。レース行・コース行・払戻行をTableLayoutに並べ、
/// 発走までのカウントダウンを右上に出す。
/// </summary>
public sealed class RaceHeader : TableLayoutPanel
{
    /// <summary>
    /// Gaps are in logical pixels and are scaled by LogicalToDeviceUnits. LabelGap goes after a
    /// label or a non-final value, ItemGap after an item's last value, and SeriesGap after a group
    /// of items.
    /// </summary>
    private const int LabelGap = 4, ItemGap = 12, SeriesGap = 22;

    /// <summary>
    /// Null means the countdown is off, and ShowCountdown is derived from this null check alone.
    /// </summary>
    private System.Windows.Forms.Timer? _countdownTimer;
    /// <summary>COUNTDOWN ON/OFF の切替え。タイマーを動的に生成・破棄する。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowCountdown
    {
        get => _countdownTimer != null;
        set
        {
            // Returning early stops a second timer from being created and stops a null timer from
            // being disposed.
            if (value == ShowCountdown) return;
            if (value)
            {
                // The chip refreshes every 15000 ms, which is fifteen seconds. The timer is not
                // started here; UpdateCountdown starts it only when there is a minutes value.
                _countdownTimer = new System.Windows.Forms.Timer { Interval = 15000 };
                _countdownTimer.Tick += (_, _) => UpdateCountdown();
            }
            else
            {
                _countdownTimer!.Dispose();
                _countdownTimer = null;
            }
            // Turning the countdown on shows the chip at once. Turning it off makes m null, so the
            // chip is hidden.
            UpdateCountdown();
        }
    }

    /// <summary>
    /// Only BuildCore sets this field, so SetCourse leaves the countdown tied to the last race
    /// passed to SetRace.
    /// </summary>
    private JvMlKeiba.Domain.Entities.Race? _race;

    private void UpdateCountdown()
    {
        if (IsDisposed) return;
        // This is null when the countdown is off, or when ToPost.MinutesOf returns no value for
        // this race at the current time.
        double? m = _countdownTimer == null ? null : ToPost.MinutesOf(_race, DateTime.Now);
        // The timer is stopped but kept, so ShowCountdown stays true and a later SetRace can start
        // it again.
        if (m == null) { _countdownTimer?.Stop(); _countdown.Visible = false; return; }
        string text = ToPost.ChipText(m.Value);
        // The text is compared first so that unchanged text is not reassigned on every tick.
        if (_countdown.Text != text) _countdown.Text = text;
        _countdown.Font = Bold();
        _countdown.Fill = ToPost.ChipBackColor(m.Value);
        _countdown.ForeColor = ToPost.ChipTextColor(m.Value);
        _countdown.Visible = true;
        // The null-forgiving operator holds because m is non-null only when the timer exists.
        if (!_countdownTimer!.Enabled) _countdownTimer.Start();
    }

    private readonly FlowLayoutPanel _row1 = Flow();
    private readonly FlowLayoutPanel _row2 = Flow();
    private readonly FlowLayoutPanel _row3 = Flow();
    private readonly ToolTip _toolTip = new();
    private readonly Chip _countdown = new() { Visible = false, Anchor = AnchorStyles.Right, Margin = new Padding(0, 3, 0, 3) };

    private const string CourseClickToolTip = "クリックするとコースの説明と競馬場特徴量を別ウィンドウで開きます";

    /// <summary>配色はChipColorsに一本化されている。</summary>
    private static Color Neutral => ChipColors.Neutral;
    private static Color Accent => ChipColors.Accent;
    private static Color Dim => ChipColors.Dim;

    public RaceHeader()
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ColumnCount = 2;
        RowCount = 3;
        Padding = new Padding(8, 4, 8, 2);
        DoubleBuffered = true;
        // Column 0 takes all the remaining width, and column 1 sizes itself to the countdown chip.
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (int i = 0; i < RowCount; i++) RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _row1.Anchor = _row2.Anchor = _row3.Anchor = AnchorStyles.Left;
        _row3.Visible = false;  // 払戻が付くレースまで高さを作らない（SetHaraimodoshi）
        Controls.Add(_row1, 0, 0);
        Controls.Add(_countdown, 1, 0);
        Controls.Add(_row2, 0, 1);
        // Rows 2 and 3 span both columns, so they can use the space under the countdown chip.
        SetColumnSpan(_row2, 2);
        Controls.Add(_row3, 0, 2);
        SetColumnSpan(_row3, 2);
    }

    /// <summary>払戻の行を表示しているか。</summary>
    public bool HasHaraimodoshi { get; private set; }

    public void SetHaraimodoshi(HaraimodoshiData? data)
    {
        MdiRedraw.Freeze(this, () =>
        {
            SuspendLayout();
            _row3.SuspendLayout();
            // 既存の払戻コントロールを破棄して作り直す
            foreach (var c in _row3.Controls.Cast<Control>().ToList()) c.Dispose();
            _row3.Controls.Clear();

            // Null data yields no pairs, so row 3 ends up empty and is hidden.
            foreach (var (type, text) in data?.PayTexts() ?? Enumerable.Empty<(BetType, string)>())
            {
                // The bet-type chip uses the header's own font size in Regular, not the
                // one-point-larger ItemFont.
                Add(_row3, new Chip { Text = type.Name, Fill = type.BackColor, ForeColor = type.TextColor, Font = FontCache.Of(Font.FontFamily.Name, Font.SizeInPoints, FontStyle.Regular, GraphicsUnit.Point) }, LabelGap);
                Add(_row3, Plain(text), ItemGap);
            }
            EndSeries(_row3);
            // For example, two pay texts add four controls, so the row is shown. No pay texts
            // leave it collapsed.
            HasHaraimodoshi = _row3.Controls.Count > 0;
            _row3.Visible = HasHaraimodoshi;
            _row3.ResumeLayout(true);
            ResumeLayout(true);
        });
    }

    /// <summary>
    /// Creates a row panel that never wraps and sizes to its content, so each row stays one line.
    /// </summary>
    private static FlowLayoutPanel Flow() => new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false,
        Margin = Padding.Empty,
        Padding = Padding.Empty
    };

    /// <summary>ヘッダー全体の再構築（行ごとの消去→再追加）を1度の再描画へ潰す。</summary>
    public void SetRace(Race? race, RaceCode raceCode, bool analysis = false)
        => MdiRedraw.Freeze(this, () => Build(() => BuildCore(race, raceCode, analysis)));

    /// <summary>
    /// Shows only the venue and the course with its features, and it is not clickable. It does not
    /// touch _race or the countdown.
    /// </summary>
    public void SetCourse(Race? race)
        => MdiRedraw.Freeze(this, () => Build(() =>
        {
            SuspendLayout();
            Clear();
            if (race != null)
            {
                Item(_row1, "競馬場", Plain(race.RaceCode.Place.ToS()));
                AddCourse(_row1, race, features: true, clickable: false);
            }
            ResumeLayout(true);
        }));

    public event EventHandler? CourseClick;

    /// <summary>
    /// Only rows 1 and 2 are suspended. The finally block resumes them even if the build throws,
    /// and then lays out the whole table.
    /// </summary>
    private void Build(Action build)
    {
        var rows = new[] { _row1, _row2 };
        foreach (var row in rows) row.SuspendLayout();
        try { build(); }
        finally
        {
            foreach (var row in rows) row.ResumeLayout(true);
            PerformLayout();
        }
    }

    /// <summary>
    /// Clear runs before _race changes, and UpdateCountdown runs afterwards so the chip reflects
    /// the new race.
    /// </summary>
    private void BuildCore(Race? race, RaceCode raceCode, bool analysis)
    {
        SuspendLayout();
        Clear();
        _race = race;
        UpdateCountdown();
        if (race == null)
        {
            // With no race, row 1 shows the race code with its date and row 2 shows a notice.
            _row1.Controls.Add(TitleLabel(raceCode.ToDisplayWithDate()));
            _row2.Controls.Add(Plain("レース詳細(RA)がありません"));
            ResumeLayout(true);
            return;
        }

        AddRaceRow(race);
        AddCourseRow(race, analysis);
        // The analysis items are appended to row 2 after the course, weather and odds items.
        if (analysis) AddAnalysis(race);
        ResumeLayout(true);
    }

    private void Clear()
    {
        // Tooltips are removed because the controls they point at are disposed just below.
        _toolTip.RemoveAll();
        // Row 3 is left alone here, because only SetHaraimodoshi manages payouts.
        foreach (var row in new[] { _row1, _row2 })
        {
            foreach (var c in row.Controls.Cast<Control>().ToList()) c.Dispose();
            row.Controls.Clear();
        }
    }

    private void AddRaceRow(Race race)
    {
        var row = _row1;
        Add(row, Plain(race.RaceDateText), 8);
        Add(row, TitleLabel(race.HeaderName()), LabelGap);
        var gradeBack = race.Joken.GradeBackColor;
        // A grade chip is added only when the grade has a background colour.
        if (!gradeBack.IsEmpty) Add(row, new Chip { Text = race.Joken.GradeName, Fill = gradeBack, ForeColor = ChipColors.OnGrade, Font = Bold() }, LabelGap);
        EndSeries(row);

        if (race.HassoTime.HasValue)
        {
            var hasso = new Chip { Text = race.HassoTime.ToS(), Fill = Accent, Font = Bold() };
            if (race.HassoChanged) hasso.ForeColor = Theme.Warn;
            Item(row, "発走", hasso);
            EndSeries(row);
        }

        // Joins the non-empty parts with two spaces. For example, an empty Kigo leaves three
        // parts.
        string conditions = string.Join("  ", new[]
        {
                race.Shubetsu.ToS(), race.Joken.ToS(), race.Kigo.ToS(), race.Juryo.ToS()
            }.Where(s => !string.IsNullOrEmpty(s)));
        if (conditions != "") Item(row, "条件", Plain(conditions));

        // When the head count is zero, it is skipped, but EndSeries below still widens whatever
        // control is last.
        if (race.Tosu > 0)
        {
            var values = new List<Control> { Plain($"{race.Tosu}頭") };
            if (race.JogaiTosu is { } jogai)
            {
                var jogaiLabel = Plain($"(除外 {jogai}頭)");
                _toolTip.SetToolTip(jogaiLabel, "出馬投票をして、締切で除外された頭数です（抽選に外れた馬と、抽選の対象にならなかった馬）。出走取消は含めません。\n多いほど出走したい馬の多いレースです。");
                values.Add(jogaiLabel);
            }
            Item(row, "頭数", values.ToArray());
        }
        EndSeries(row);
        if (race.HonshoukinLabelText != "")
        {
            Item(row, "本賞金", Plain(race.HonshoukinLabelText));
            EndSeries(row);
        }

        // The gap after the bracketed data kind is ItemGap only when an odds time follows.
        // Otherwise the row ends, so the gap is 0.
        Add(row, Plain("[" + race.DataKubun.ToS() + "]", Dim), race.OddsTimeText == "" ? 0 : ItemGap);
        if (race.OddsTimeText != "") Add(row, Plain(race.OddsTimeText, Dim), 0);
    }

    private void AddCourseRow(Race race, bool analysis)
    {
        var row = _row2;
        // Course features appear only in analysis mode. Clickability also needs a CourseClick
        // subscriber at build time, and subscribing later does not affect controls already built.
        AddCourse(row, race, analysis, analysis && CourseClick != null);

        if (race.Tenko.HasValue) Item(row, "天候", Plain(race.Tenko.ToS()));
        // The going shown depends on the track surface: dirt going for dirt, turf going otherwise.
        var baba = race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba;
        if (baba.HasValue) Item(row, "馬場", new Chip { Text = baba.ToS(), Fill = baba.ChipBackColor, Font = Bold() });
        EndSeries(row);

        // 外部オッズの取得元を表示する。
        var external = race.ExternalOdds;
        if (external != null)
        {
            Add(row, new Chip { Text = external.Kind, Fill = ExternalOdds.ChipBackColor, ForeColor = ExternalOdds.TextColor, Font = Bold() }, LabelGap);
            Add(row, Plain(external.DetailText, Dim), ItemGap);
            EndSeries(row);
        }
    }

    private void AddCourse(FlowLayoutPanel row, Race race, bool features, bool clickable)
    {
        // Records where the course controls start, so only they get the hand cursor and click
        // handlers.
        int start = row.Controls.Count;
        Control? first = null;
        if (race.CourseSummary != "")
        {
            var values = new List<Control> { Chip.Course(race, Bold()) };
            // 競馬場ごとのコース詳細があれば添える。
            string fig = race.Track.DetailAt(race.RaceCode.Place);
            // A null or empty detail string is skipped.
            if (fig != null && fig.Length > 0) values.Add(Plain(fig));
            first = Item(row, "コース", values.ToArray());
            if (race.CourseKubun.HasValue) Item(row, "使用", new Chip { Text = race.CourseKubun.ToS(), Fill = Neutral, Font = Bold() });
        }
        if (features)
        {
            foreach (var (label, value) in CourseCharacteristics.FeatureItems(race.CourseCharacteristics))
            {
                var label2 = Item(row, label, Plain(value));
                // first is the course label if there is one, otherwise the first feature label.
                // The tooltip attaches to it.
                first ??= label2;
            }
        }

        EndSeries(row);
        if (!clickable) return;

        for (int i = start; i < row.Controls.Count; i++)
        {
            var c = row.Controls[i];
            c.Cursor = Cursors.Hand;
            // Every course control raises CourseClick with the header as sender. The handlers go
            // away when Clear disposes the controls.
            c.Click += (_, _) => CourseClick?.Invoke(this, EventArgs.Empty);
        }
        if (first != null) _toolTip.SetToolTip(first, CourseClickToolTip);
    }

    private void AddAnalysis(Race race)
    {
        var row = _row2;
        // Shows P80, P50 and P20 on one line, with only P50 in bold.
        if (race.RatingPercentiles is { } p)
            Item(row, "基準RA", Runs(("P80 " + PyMath.Format(p.P80, 1) + " / ", false, default), ("P50 " + PyMath.Format(p.P50, 1), true, default), (" / P20 " + PyMath.Format(p.P20, 1), false, default)));

        if (race.TopAptitudeRi is { } top)
        {
            var label = Item(row, "上位", Runs((top.ValuesText, false, default), (" " + top.SpreadText, false, Dim)));
            _toolTip.SetToolTip(label, "適性RI の上位5頭と標準偏差\n2 未満は混戦、2〜4 は普通、4〜6 はやや堅め、6 以上は堅い");
        }
        EndSeries(row);

        if (race.PredictedZenhan3f is { } z)
            Item(row, "予想ペース", new Chip { Text = z.LevelText, Fill = z.ChipBackColor, ForeColor = z.ChipTextColor, Font = Bold() });
        if (race.PredictedPosition is { } pos)
        {
            var runs = new List<(string Text, bool Bold, Color Color)>();
            foreach (var (group, values) in pos.Groups)
            {
                if (values.Count == 0) continue;
                // Empty groups are skipped and " | " separates the groups that remain. For
                // example, groups {1,3}, {}, {5} give "name 1,3 | name 5", and numbers in Hana are
                // bold.
                if (runs.Count > 0) runs.Add((" | ", false, default));
                runs.Add((PositionPrediction.GroupName(group) + " ", false, default));
                for (int i = 0; i < values.Count; i++)
                {
                    if (i > 0) runs.Add((",", false, default));
                    runs.Add((values[i].ToString(System.Globalization.CultureInfo.InvariantCulture), pos.Hana.Contains(values[i]), default));
                }
            }
            if (runs.Count > 0) Item(row, "予想位置", Runs(runs.ToArray()));
        }
        EndSeries(row);
    }

    /// <summary>
    /// Returns the label control so callers can attach a tooltip or remember the first course
    /// control.
    /// </summary>
    private Control Item(FlowLayoutPanel row, string label, params Control[] values)
    {
        var name = Plain(label, Dim);
        Add(row, name, LabelGap);
        // With two values, the first is followed by LabelGap and the last by ItemGap.
        for (int i = 0; i < values.Length; i++) Add(row, values[i], i == values.Length - 1 ? ItemGap : LabelGap);
        return name;
    }

    /// <summary>
    /// Widens the right margin of the row's last control to SeriesGap. An empty row is left
    /// unchanged.
    /// </summary>
    private void EndSeries(FlowLayoutPanel row)
    {
        if (row.Controls.Count == 0) return;
        var last = row.Controls[^1];
        last.Margin = new Padding(last.Margin.Left, last.Margin.Top, LogicalToDeviceUnits(SeriesGap), last.Margin.Bottom);
    }

    private void Add(FlowLayoutPanel row, Control control, int gapAfter)
    {
        // Every control gets a vertical margin of 3 and a scaled right gap.
        control.Margin = new Padding(0, 3, LogicalToDeviceUnits(gapAfter), 3);
        row.Controls.Add(control);
    }

    private RunsLabel Runs(params (string Text, bool Bold, Color Color)[] runs)
        => new() { Font = ItemFont(FontStyle.Regular), Runs = runs };

    private Font Bold() => ItemFont(FontStyle.Bold);

    /// <summary>
    /// Uses a font one point larger than the header's own, taken from FontCache.
    /// </summary>
    private Font ItemFont(FontStyle style) => FontCache.Of(Font.FontFamily.Name, Font.SizeInPoints + 1, style, GraphicsUnit.Point);

    protected override void Dispose(bool disposing)
    {
        // The timer is nulled as well, so ShowCountdown reads false after disposal.
        if (disposing) { _toolTip.Dispose(); _countdownTimer?.Dispose(); _countdownTimer = null; }
        base.Dispose(disposing);
    }

    private static Label TitleLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        UseMnemonic = false,
        Anchor = AnchorStyles.Left,
        Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, 14, FontStyle.Bold)
    };

    /// <summary>
    /// Makes a single regular run. A null colour becomes default.
    /// </summary>
    private RunsLabel Plain(string text, Color? color = null) => Runs((text, false, color ?? default));
}
