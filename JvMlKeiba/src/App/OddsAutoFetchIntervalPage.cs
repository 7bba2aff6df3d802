/*
 * Builds an options page as a three-column table with one row per tier from
 * OddsAutoFetchSchedule.TierNames: the tier name, a seconds spinner and a readable duration. Load
 * normalizes an array of seconds through the schedule and writes it into the spinners and duration
 * labels. The reset button reloads the schedule defaults the same way. Seconds reads the current
 * spinner values back in tier order.
 */
using System.Windows.Forms;
using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>オプション: 自動取得間隔のページ。残り時間ごとに、再取得までの秒数を決める。</summary>
internal sealed class OddsAutoFetchIntervalPage
{
    /// <summary>
    /// These are parallel arrays indexed by tier; _minutes[i] describes _inputs[i].
    /// </summary>
    private readonly NumericUpDown[] _inputs;
    private readonly Label[] _minutes;

    public Control View { get; }

    /// <summary>入力欄に並んでいる値(ティア順)。</summary>
    public int[] Seconds => _inputs.Select(n => (int)n.Value).ToArray();

    public OddsAutoFetchIntervalPage(Control owner, int[] current)
    {
        static Label Cell(string text) => new()
        {
            Text = text,
            AutoSize = true,
            UseMnemonic = false,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 6, 12, 3),
        };

        var tiers = OddsAutoFetchSchedule.TierNames;

        // With three columns, controls fill the table row by row in the order they are added; the
        // note and the button each span a whole row.
        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 3 };
        var note = new Label
        {
            Text = "発走までの残り時間ごとに、オッズを再取得する間隔を入力します。" + Environment.NewLine
                 + "発走を過ぎたレース・発走時刻が不明なレースは、いちばん上の間隔で取得します。",
            AutoSize = true,
            UseMnemonic = false,
            Margin = new Padding(3, 0, 3, 8),
        };
        layout.Controls.Add(note);
        layout.SetColumnSpan(note, 3);

        _inputs = new NumericUpDown[tiers.Count];
        _minutes = new Label[tiers.Count];
        for (int i = 0; i < tiers.Count; i++)
        {
            // The handler captures its own copy of the index, because the loop variable is shared
            // by every iteration.
            int index = i;
            // Accepts 15 to 7200 seconds in steps of 30; assigning a value outside that range
            // throws, so Load depends on the normalized values staying inside it.
            _inputs[i] = new NumericUpDown
            {
                Minimum = 15,
                Maximum = 7200,
                Increment = 30,
                Width = owner.LogicalToDeviceUnits(80),
                TextAlign = HorizontalAlignment.Right,
                ThousandsSeparator = true,
            };
            _minutes[i] = Cell("");
            _inputs[i].ValueChanged += (_, _) =>
                _minutes[index].Text = MinutesText((int)_inputs[index].Value);

            layout.Controls.Add(Cell(tiers[i]));
            layout.Controls.Add(_inputs[i]);
            layout.Controls.Add(_minutes[i]);
        }
        // Load indexes both arrays, so it can only run after every row has been created.
        Load(current);

        var defaults = new Button
        {
            Text = "デフォルトに戻す",
            AutoSize = true,
            Margin = new Padding(3, 8, 3, 3),
        };
        // Defaults also go through Normalize inside Load.
        defaults.Click += (_, _) => Load(OddsAutoFetchSchedule.DefaultSeconds);
        layout.Controls.Add(defaults);
        layout.SetColumnSpan(defaults, 3);

        View = layout;
    }

    private static string MinutesText(int seconds)
        => "秒（" + OddsAutoFetchSchedule.DescribeSeconds(seconds) + "）";

    private void Load(int[] seconds)
    {
        int[] normalized = OddsAutoFetchSchedule.Normalize(seconds);
        for (int i = 0; i < _inputs.Length; i++)
        {
            _inputs[i].Value = normalized[i];
            // ValueChanged does not fire when a value is unchanged, so the duration text is set
            // directly.
            _minutes[i].Text = MinutesText(normalized[i]);
        }
    }
}
