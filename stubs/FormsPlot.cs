// Stand-in: ScottPlot.WinForms (FormsPlot, FormsPlotMenu) is not served by NuGet for this build.
// A small control that renders its Plot through the served ScottPlot package to a SkiaSharp raster
// surface and shows the pixels in OnPaint; mouse interaction is left out, the right-click menu stays.
using System.Drawing.Imaging;
using ScottPlot.Interactivity;
using SkiaSharp;

namespace ScottPlot.WinForms;

public class FormsPlot : System.Windows.Forms.Control, IPlotControl
{
    public FormsPlot()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Plot = new Plot();
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new UserInputProcessor(this);
        Menu = new FormsPlotMenu(this);
    }

    public Plot Plot { get; private set; }
    public IMultiplot Multiplot { get; set; }
    public UserInputProcessor UserInputProcessor { get; }
    public IPlotMenu? Menu { get; set; }
    public GRContext? GRContext => null;
    public float DisplayScale { get; set; } = 1;
    /// <summary>
    /// Always reports 1 in this stub, whereas ScottPlot's FormsPlot measures the control's DPI. As
    /// a result the plot renders at 96-DPI pixel size on high-DPI screens.
    /// </summary>
    public float DetectDisplayScale() => 1;

    public void Reset() => Reset(new Plot());

    public void Reset(Plot plot)
    {
        var old = Plot;
        Plot = plot;
        Multiplot = new Multiplot(plot);
        old.Dispose();
        Refresh();
    }

    public override void Refresh()
    {
        Invalidate();
        base.Refresh();
    }

    public void ShowContextMenu(Pixel position) => Menu?.ShowContextMenu(position);

    public void SetCursor(ScottPlot.Cursor cursor) =>
        Cursor = cursor switch
        {
            ScottPlot.Cursor.Hand => Cursors.Hand,
            ScottPlot.Cursor.Cross => Cursors.Cross,
            ScottPlot.Cursor.SizeAll => Cursors.SizeAll,
            ScottPlot.Cursor.SizeNorthSouth => Cursors.SizeNS,
            ScottPlot.Cursor.SizeWestEast => Cursors.SizeWE,
            _ => Cursors.Default,
        };

    /// <summary>plot を width×height の Bitmap に描く (OnPaint と画像のコピーが使う。窓が無くても描ける)。</summary>
    public static Bitmap RenderBitmap(Plot plot, int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            using var surface = SKSurface.Create(info, data.Scan0, data.Stride);
            plot.Render(surface.Canvas, width, height);
            surface.Canvas.Flush();
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        using var image = RenderBitmap(Plot, ClientSize.Width, ClientSize.Height);
        e.Graphics.DrawImageUnscaled(image, 0, 0);
    }

    /// <summary>
    /// Only the right-button release is handled. ScottPlot's FormsPlot passes mouse events to
    /// UserInputProcessor for pan and zoom, and this stub never feeds it.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Right) ShowContextMenu(new Pixel(e.X, e.Y));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Plot.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// ContextMenuItems stays empty until Reset is called. ScottPlot's FormsPlotMenu instead fills in
/// its default items from the constructor.
/// </summary>
public class FormsPlotMenu(FormsPlot plotControl) : IPlotMenu
{
    public List<ContextMenuItem> ContextMenuItems { get; } = [];

    public void Reset()
    {
        Clear();
        Add("Save Image...", OpenSaveImageDialog);
        Add("Copy to Clipboard", CopyImageToClipboard);
        AddSeparator();
        Add("Autoscale", Autoscale);
    }

    public void Clear() => ContextMenuItems.Clear();

    public void Add(string Label, Action<Plot> action) => ContextMenuItems.Add(new ContextMenuItem { Label = Label, OnInvoke = action });

    public void AddSeparator() => ContextMenuItems.Add(new ContextMenuItem { IsSeparator = true });

    public void ShowContextMenu(Pixel pixel)
    {
        var menu = new ContextMenuStrip();
        foreach (var item in ContextMenuItems)
        {
            if (item.IsSeparator) { menu.Items.Add(new ToolStripSeparator()); continue; }
            var invoke = item.OnInvoke;
            menu.Items.Add(item.Label, null, (_, _) => invoke(plotControl.Plot));
        }
        menu.Closed += (_, _) => plotControl.BeginInvoke(new Action(menu.Dispose));
        menu.Show(plotControl, new Point((int)pixel.X, (int)pixel.Y));
    }

    public void OpenSaveImageDialog(Plot plot)
    {
        using var dialog = new SaveFileDialog { Filter = "PNG|*.png|JPEG|*.jpg|BMP|*.bmp|SVG|*.svg", FileName = "plot.png" };
        if (dialog.ShowDialog(plotControl) != DialogResult.OK) return;
        plot.Save(dialog.FileName, Math.Max(1, plotControl.Width), Math.Max(1, plotControl.Height));
    }

    public void CopyImageToClipboard(Plot plot)
    {
        using var image = FormsPlot.RenderBitmap(plot, plotControl.Width, plotControl.Height);
        Clipboard.SetImage(image);
    }

    public void Autoscale(Plot plot)
    {
        plot.Axes.AutoScale();
        plotControl.Refresh();
    }
}
