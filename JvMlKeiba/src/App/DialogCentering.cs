/*
 * Each time the thread enters a modal state, moves every newly opened modal form without manual
 * positioning to the centre of the main window, once per form.
 */
namespace JvMlKeiba.App;

/// <summary>
/// 開いたモーダルのダイアログを、位置の指定が無ければメインウィンドウの中央に置く。
/// Win32 のフックは使わず、モーダルに入った直後に開いているフォームを見て動かす (Mono でも動く)。
/// </summary>
public sealed class DialogCentering : IDisposable
{
    private readonly Form _main;
    private readonly HashSet<Form> _placed = [];

    private DialogCentering(Form main)
    {
        _main = main;
        Application.EnterThreadModal += OnEnterModal;
    }

    public static DialogCentering Install(Form main) => new(main);

    private void OnEnterModal(object? sender, EventArgs e)
    {
        if (_main.IsDisposed || !_main.IsHandleCreated) return;
        // Posted with BeginInvoke instead of run inside the event; skipped when the main window is
        // disposed or has no handle.
        _main.BeginInvoke(new Action(CenterOpenDialogs));
    }

    private void CenterOpenDialogs()
    {
        _placed.RemoveWhere(f => f.IsDisposed);
        foreach (Form form in Application.OpenForms)
        {
            // Add fails for a form already placed, so a dialog the user moved is not pulled back
            // on a later modal entry.
            if (form == _main || !form.Modal || form.StartPosition == FormStartPosition.Manual || !_placed.Add(form)) continue;
            var area = _main.WindowState == FormWindowState.Minimized ? Screen.FromControl(_main).WorkingArea : _main.Bounds;
            form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
        }
    }

    public void Dispose() => Application.EnterThreadModal -= OnEnterModal;
}
