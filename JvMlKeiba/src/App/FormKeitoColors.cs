/*
 * Shows the lineage (系統) tree in a grid and lets the user give a lineage its own colour or remove
 * it; a lineage without its own colour shows the nearest ancestor's colour. Reload fetches the
 * lineage list and the colour settings, and the form keeps them in _keitos, _byId and _colors.
 * Each change through SetColor saves every colour at once and repaints. The grid's current row
 * drives the button states and the description box through Current and UpdateSelection.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>系統の色画面</summary>
public sealed class FormKeitoColors : Form
{
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;

    private static readonly GridColumn[] Columns =
    [
        new("系統", ColWidth.Full(22), AlignLeft),
        new("色", ColWidth.Label, AlignCenter),
        new("色の元", ColWidth.Full(12), AlignLeft),
    ];

    /// <summary>
    /// Static, so every instance of this form shares the dialog's custom colours. Each pastel
    /// colour is packed as R | G&lt;&lt;8 | B&lt;&lt;16, the layout ColorDialog.CustomColors uses.
    /// </summary>
    private static int[] _customColors =
        KeitoColors.PastelPalette.Select(c => c.R | c.G << 8 | c.B << 16).ToArray();

    private readonly FormMain _main;
    private readonly ToolStrip _tool;
    private readonly OddsGrid _grid;
    private readonly TextBox _description;
    private readonly ToolStripButton _choose;
    private readonly ToolStripButton _clear;

    private List<Keito> _keitos = [];
    /// <summary>
    /// Built with GroupBy, so when an id appears twice, only its first lineage in the list is kept.
    /// </summary>
    private Dictionary<string, Keito> _byId = [];
    private KeitoColors _colors = new();

    public FormKeitoColors(FormMain main)
    {
        _grid = new()
        {
            Dock = DockStyle.Fill,
            FixedRows = 1,
        };
        _description = new()
        {
            Dock = DockStyle.Bottom,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Window,
        };
        _tool = ToolBars.Create(this);
        _main = main;
        AppIcon.Apply(this);
        Text = "系統の色";

        _choose = ToolBars.Button("色を選択...", null,
            "選択している系統の色を選択します（下の系統にも引き継ぎます）", new Action(ChooseColor));
        _clear = ToolBars.Button("色を削除", ToolIcons.Delete(ToolBars.IconSize(_tool)),
            "選択している系統に設定した色を削除します（親の系統の色になります）", new Action(() => SetColor(null)));
        _tool.Items.AddRange(
        [
            _choose,
            _clear
        ]);

        GridColumns.Apply(_grid, Columns);
        _grid.DrawCell += Grid_DrawCell;
        _grid.SelectCell += (_, _) => UpdateSelection();
        _grid.CellDoubleClicked += (_, _) => ChooseColor();
        // Enter chooses a colour and Delete removes the lineage's own colour, matching the two
        // toolbar buttons.
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                ChooseColor();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Delete)
            {
                SetColor(null);
                e.Handled = true;
            }
        };
        _description.Height = Font.Height * 7;
        // The Fill grid is added first so that the docked toolbar and description take their space
        // before it.
        Controls.Add(_grid);
        Controls.Add(_description);
        Controls.Add(_tool);

        _main.Services.DataStore.Changed += OnDataChanged;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Reload();

        var frameWidth = Width - ClientSize.Width;
        var frameHeight = Height - ClientSize.Height;
        _main.FitChild(this,
            _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + frameWidth + 4,
            _tool.Height + _description.Height + _grid.RowHeight * 32 + frameHeight, true);
        ActiveControl = _grid;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    private void OnDataChanged()
    {
        if (_main.Services.DataStore.LastChange.OtherChanged) Reload();
    }

    private void Reload()
    {
        _keitos = _main.Services.Ketto.GetKeitoList();
        // The dictionary is used by ColorSource to turn an ancestor id back into its lineage.
        _byId = _keitos.GroupBy(k => k.KeitoId).ToDictionary(g => g.Key, g => g.First());
        _colors = _main.Services.Ketto.GetKeitoColors();
        // The extra row is the header, and the minimum of one body row keeps a row for the "no BT
        // data" message.
        _grid.RowCount = Math.Max(_keitos.Count, 1) + 1;
        _grid.Invalidate();
        UpdateSelection();
    }

    private Keito? Current
    {
        get
        {
            // Row 0 is the header, so it and any row past the list give null.
            var index = _grid.CurrentRow - 1;
            return index >= 0 && index < _keitos.Count ? _keitos[index] : null;
        }
    }

    private void UpdateSelection()
    {
        Keito? keito = Current;
        _choose.Enabled = keito is not null;
        // Only a lineage with its own colour can have one removed; an inherited colour cannot be
        // removed here.
        _clear.Enabled = keito is not null && _colors.Own(keito.KeitoId).HasValue;
        _description.Text = keito is null ? "" : keito.DisplayName + Environment.NewLine + keito.Description;
    }

    private void ChooseColor()
    {
        Keito? keito = Current;
        if (keito is null) return;
        using var dialog = new ColorDialog
        {
            FullOpen = true,
            Color = _colors.Of(keito) ?? Color.White,
            CustomColors = _customColors,
        };
        DialogResult result = dialog.ShowDialog(this);
        // The custom colours are kept even when the dialog is cancelled.
        _customColors = dialog.CustomColors;
        if (result == DialogResult.OK) SetColor(dialog.Color);
    }

    private void SetColor(Color? color)
    {
        Keito? keito = Current;
        // Removing a colour that the lineage does not have returns early, with nothing saved or
        // repainted.
        if (keito is null || !color.HasValue && !_colors.Own(keito.KeitoId).HasValue) return;
        _colors.Set(keito.KeitoId, color);
        _main.Services.Ketto.SaveKeitoColors(_colors);
        _grid.Invalidate();
        UpdateSelection();
    }

    /// <summary>色を設定してある最も近い系統（自身を含めて親へたどる）</summary>
    private Keito? ColorSource(Keito keito)
    {
        // Each step drops the last two characters of the id; for "010203" it checks "010203", then
        // "0102", then "01", and stops once fewer than two remain. The result can be null when the
        // matching id has no entry in _byId.
        for (var id = keito.KeitoId; id.Length >= 2; id = id[..^2])
        {
            if (_colors.Own(id).HasValue) return _byId.GetValueOrDefault(id);
        }
        return null;
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0)
        {
            GridColumns.PaintHeader(_grid, e, Columns);
            return;
        }
        CellStyle style = GridColumns.CellStyleOf(Columns, e.Col);
        int index = e.Row - 1;
        var text = "";
        if (index < _keitos.Count)
        {
            Keito keito = _keitos[index];
            bool own = _colors.Own(keito.KeitoId).HasValue;
            switch (e.Col)
            {
                case 0:
                    // Depth 1 gets no indent, and each deeper level adds one full-width space.
                    text = new string('\u3000', keito.Depth - 1) + keito.DisplayName;
                    style.Bold = own;
                    break;
                case 1:
                    // The hex text appears only when PaintKeito reports that a colour applies,
                    // whether the lineage's own or an inherited one.
                    text = CellColors.PaintKeito(ref style, keito, _colors) ? KeitoColors.ToHex(_colors.Of(keito)!.Value) : "";
                    break;
                default:
                    Keito? source = ColorSource(keito);
                    // This column is blank when no colour applies, shows a fixed label for an own
                    // colour, and otherwise names the ancestor, dimmed.
                    text = source is null ? "" : own ? "（この系統に設定した色）" : source.DisplayName;
                    CellColors.PaintDim(ref style, !own);
                    break;
            }
        }
        else if (index == 0 && e.Col == 0)
        {
            text = "系統情報（BT）を取得していません";
            CellColors.PaintDim(ref style, true);
        }
        _grid.PaintCell(e, text, style);
    }
}
