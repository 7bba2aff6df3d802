/*
 * Collects the race search conditions and can lay them out in two ways: a group box with one
 * heading row per condition, or a wide four-column table. Both layouts are built lazily from the
 * same `Rows()` list, so they share the same control instances. Building the second layout moves
 * those controls into it, because a WinForms control has only one parent. `Get` reads every
 * control into a `RaceSearchCondition`. Both `Set` overloads go through one private `Set` that
 * writes every control back. Each check-box list pairs a box with a code, and `Checked` and
 * `SetChecks` convert between checked boxes and sets of codes.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>レース検索条件の入力欄一式。盤(Group)と横並び(Wide)のどちらの形でも出せる。</summary>
internal sealed class RaceConditionFields
{
    /// <summary>検索条件の編集盤。</summary>
    private ConditionGroupBox? _group;
    /// <summary>横並びの形。</summary>
    private Control? _wide;

    /// <summary>
    /// Built on first access and cached, so later reads return the same box and its rows.
    /// </summary>
    public ConditionGroupBox Group => _group ??= BuildGroup();

    /// <summary>見出しと値を2組ずつ横に並べた盤。</summary>
    public Control Wide => _wide ??= BuildWide();

    /// <summary>入力フォーカスを当てる入口(レース名)。</summary>
    public Control FirstInput => _raceName;

    /// <summary>
    /// Public so callers can read and set the period part directly; `Get` and `Set` also go through
    /// it.
    /// </summary>
    public readonly SearchPeriodBox Period = new();
    private readonly TextBox _raceName = ConditionText.Full(10, 0);
    private readonly TextBox _raceCode = ConditionText.Half(16, 0);
    private readonly TextBox _kyoriFrom = SmallText(4), _kyoriTo = SmallText(4);
    private readonly CheckBox _raceNameExact = Check("完全一致"), _shiba = Check("芝"), _dirt = Check("ダート"), _hinba = Check("牝馬限定");
    /// <summary>
    /// Each entry pairs a box with the code `Get` reports when the box is checked. For classes the
    /// code is the label text itself.
    /// </summary>
    private readonly List<(CheckBox Box, string Code)> _places = [], _baba = [], _shubetsu = [], _joukens = [];

    public RaceConditionFields()
    {
        // Adds ten course boxes with codes 01 to 10, each labelled with the name `Place` gives for
        // that code.
        for (var i = 1; i <= 10; i++)
        {
            // D2 pads to two digits, so 3 becomes "03", matching the codes compared in
            // `SetChecks`.
            var code = i.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
            _places.Add((Check(new Place(code).ToS()), code));
        }
        foreach (var (label, code) in new[] { ("良", "1"), ("稍重", "2"), ("重", "3"), ("不良", "4") })
            _baba.Add((Check(label), code));
        foreach (var code in new[] { "11", "12", "13", "14" })
            _shubetsu.Add((Check(new Shubetsu(code).ToS()), code));
        // Class boxes follow the order of `JoukenGroups` and use the group label as the code.
        foreach (var (label, _, _) in RaceUmaSearchCondition.JoukenGroups)
            _joukens.Add((Check(label), label));
        // Widens only the left margin, setting this box apart from the type boxes in the same row.
        _hinba.Margin = new Padding(12, _hinba.Margin.Top, _hinba.Margin.Right, _hinba.Margin.Bottom);
    }

    /// <summary>見出しと入力部品の行。両形態が同じ部品を共有する。</summary>
    private (string, Control[])[] Rows() =>
    [
        ("期間", [Period]),
        ("レース名", [_raceName, _raceNameExact, InlineLabel("レースコード"), _raceCode]),
        ("競馬場", [.. _places.Select(x => (Control)x.Box)]),
        ("コース", [.. new Control[] { _shiba, _dirt, InlineLabel("距離"), _kyoriFrom, Tilde(), _kyoriTo, InlineLabel("馬場") },
                    .. _baba.Select(x => (Control)x.Box)]),
        ("クラス", [.. _joukens.Select(x => (Control)x.Box)]),
        ("種別", [.. _shubetsu.Select(x => (Control)x.Box), _hinba]),
    ];

    /// <summary>通常項目の盤。1行ずつ追加する。</summary>
    private ConditionGroupBox BuildGroup()
    {
        var g = new ConditionGroupBox("レース");
        foreach (var (name, cells) in Rows())
            g.AddRow(name, cells);
        return g;
    }

    /// <summary>横並びの形。見出しと値の組を1行に2組ずつ置く。</summary>
    private Control BuildWide()
    {
        // Four columns hold two heading and value pairs per table row.
        var t = new TableLayoutPanel { AutoSize = true, ColumnCount = 4, Margin = Padding.Empty };
        var rows = Rows();
        for (var i = 0; i < rows.Length; i++)
        {
            // Worked example for the fourth row (i = 3): r = 1 and c = 2, so its heading goes in
            // column 2 and its panel in column 3. The six rows fill three table rows.
            var r = i / 2;
            var c = i % 2 * 2;
            // The heading of the right-hand pair gets a 20 px left margin to separate it from the
            // left pair.
            t.Controls.Add(new Label
            {
                Text = rows[i].Item1, AutoSize = true, Anchor = AnchorStyles.Right,
                UseMnemonic = false, Margin = new Padding(c == 0 ? 0 : 20, 0, 6, 0)
            }, c + 0, r);
            var panel = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = Padding.Empty, Anchor = AnchorStyles.Left
            };
            // This moves the shared controls into the panel.
            panel.Controls.AddRange(rows[i].Item2);
            t.Controls.Add(panel, c + 1, r);
        }
        return t;
    }

    /// <summary>
    /// Text fields are trimmed. An empty or non-numeric distance becomes null.
    /// </summary>
    public RaceSearchCondition Get() => new()
    {
        Period = Period.Period,
        RaceDateFrom = Period.Dates.Item1, RaceDateTo = Period.Dates.Item2,
        RaceName = _raceName.Text.Trim(), RaceNameExact = _raceNameExact.Checked,
        RaceCode = _raceCode.Text.Trim(), TrackShiba = _shiba.Checked, TrackDirt = _dirt.Checked,
        KyoriFrom = Int(_kyoriFrom), KyoriTo = Int(_kyoriTo),
        BabaCodes = Checked(_baba), PlaceCodes = Checked(_places), ShubetsuCodes = Checked(_shubetsu),
        Joukens = Checked(_joukens), Hinba = _hinba.Checked,
    };

    /// <summary>馬検索の条件を欄へ反映する。</summary>
    public void Set(RaceUmaSearchCondition c) => Set(c.Period, c.RaceDateFrom, c.RaceDateTo, c.RaceName, c.RaceNameExact,
        c.RaceCode, c.TrackShiba, c.TrackDirt, c.KyoriFrom, c.KyoriTo, c.BabaCodes, c.PlaceCodes, c.ShubetsuCodes, c.Joukens, c.Hinba);

    /// <summary>レース検索の条件を欄へ反映する。</summary>
    public void Set(RaceSearchCondition c) => Set(c.Period, c.RaceDateFrom, c.RaceDateTo, c.RaceName, c.RaceNameExact,
        c.RaceCode, c.TrackShiba, c.TrackDirt, c.KyoriFrom, c.KyoriTo, c.BabaCodes, c.PlaceCodes, c.ShubetsuCodes, c.Joukens, c.Hinba);

    private void Set(string period, string dateFrom, string dateTo, string raceName, bool exact, string raceCode,
        bool shiba, bool dirt, int? kyoriFrom, int? kyoriTo, ICollection<string> baba, ICollection<string> places,
        ICollection<string> shubetsu, ICollection<string> joukens, bool hinba)
    {
        // Writes every control, so any field absent from the condition is cleared or unchecked
        // rather than left as it was.
        Period.Set(period, dateFrom, dateTo);
        _raceName.Text = raceName;
        _raceNameExact.Checked = exact;
        _raceCode.Text = raceCode;
        _shiba.Checked = shiba;
        _dirt.Checked = dirt;
        // A null distance gives an empty string, which clears the box.
        _kyoriFrom.Text = Text(kyoriFrom);
        _kyoriTo.Text = Text(kyoriTo);
        SetChecks(_baba, baba);
        SetChecks(_places, places);
        SetChecks(_shubetsu, shubetsu);
        SetChecks(_joukens, joukens);
        _hinba.Checked = hinba;
    }

    /// <summary>
    /// Example: " 1600 " gives 1600; "" or "abc" gives null.
    /// </summary>
    internal static int? Int(TextBox t) => int.TryParse(t.Text.Trim(), System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    internal static string Text(int? v) => v?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Returns an empty set when no box is checked.
    /// </summary>
    internal static HashSet<string> Checked(List<(CheckBox Box, string Code)> list) =>
        list.Where(x => x.Box.Checked).Select(x => x.Code).ToHashSet();

    /// <summary>
    /// Unchecks every box whose code is not in `values`. Codes in `values` with no matching box are
    /// ignored.
    /// </summary>
    internal static void SetChecks(List<(CheckBox Box, string Code)> list, ICollection<string> values)
    {
        foreach (var (box, code) in list)
            box.Checked = values.Contains(code);
    }

    internal static TextBox SmallText(int chars) => ConditionText.Half(chars, 0);

    /// <summary>
    /// The shared check-box style: auto-sized, no mnemonic, and a 4 px top margin to line up with
    /// the text boxes.
    /// </summary>
    internal static CheckBox Check(string text) => new()
    {
        Text = text, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 4, 6, 0)
    };

    /// <summary>入力欄の間に置く小見出し。</summary>
    internal static Label InlineLabel(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(10, 6, 4, 0), UseMnemonic = false
    };

    internal static Label Tilde() => new()
    {
        Text = "〜", AutoSize = true, Margin = new Padding(3, 6, 3, 0)
    };
}
