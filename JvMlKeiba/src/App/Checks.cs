/*
 * Check marks keyed by kind and code: lookups, tooltips, right-click menus and an edit dialog, all
 * going through the static Service. Service must be set before any mark can appear; while it is
 * null, Find returns null, and Edit and the menus show nothing. Grids connect through Attach, or
 * through TargetOf, which maps a column and horse to a (kind, code, name) target. ShowMenu builds
 * the context menu, and its check item opens Edit, which saves or deletes the mark that later
 * lookups read.
 */
using System;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

internal static class Checks
{
    /// <summary>
    /// Null until assigned. Every lookup treats null as having no mark.
    /// </summary>
    public static CheckService? Service { get; set; }

    public static CheckMark? Find(CheckKind kind, string code) => Service?.Find(kind, code);

    /// チェックマークのツールチップ（種別名とコメント）。無ければ null
    public static string? ToolTipOf(CheckKind kind, string code) =>
        Find(kind, code) is { } m
            ? CheckMark.KindName(kind) + (m.Comment != "" ? "\n" + m.Comment : "")
            : null;

    // 列に対応するチェック対象（種別・コード・名前）
    public static (CheckKind Kind, string Code, string Name)? TargetOf(RaceHistoryCol col, RaceUma h)
        => col switch
        {
            RaceHistoryCol.UmaName => (CheckKind.Uma, h.UmaCode, h.UmaName),
            RaceHistoryCol.AiteUmaName when h.AiteUmaCode != "" => (CheckKind.Uma, h.AiteUmaCode, h.AiteUmaName),
            RaceHistoryCol.Kishu => (CheckKind.Kishu, h.KishuCode, h.Kishu),
            RaceHistoryCol.Chokyoshi => (CheckKind.Chokyoshi, h.ChokyoshiCode, h.Chokyoshi),
            _ => null,
        };

    /// <summary>
    /// A column without a target and a target without a mark both give null.
    /// </summary>
    public static string? ToolTipOf(RaceHistoryCol col, RaceUma h) =>
        TargetOf(col, h) is { } t ? ToolTipOf(t.Kind, t.Code) : null;

    /// セル右クリック用の編集メニュー。項目になるチェックマークが無ければ何も出さず false を返す
    public static bool ShowMenu(Control owner, System.Drawing.Point location,
        RaceHistoryCol col, RaceUma h)
    {
        // An empty code is treated the same as no target. TargetOf only filters the opponent
        // column's blank code, so other columns are caught here.
        if (TargetOf(col, h) is not { } t || string.IsNullOrEmpty(t.Code)) return false;
        ShowMenu(owner, location, t.Kind, t.Code, t.Name);
        // True only reports that a target exists; the inner ShowMenu still shows nothing while
        // Service is null.
        return true;
    }

    /// OddsGrid に右クリックメニューとツールチップを配線する。対象が無いセルは otherwise へ
    public static void Attach(OddsGrid grid,
        Func<int, int, (CheckKind Kind, string Code, string Name)?> targetAt,
        Action<int, int, System.Drawing.Point>? otherwise = null)
    {
        grid.CellRightClicked += (col, row, location) =>
        {
            // Cells whose target has an empty code go to otherwise, just like cells without a
            // target.
            if (targetAt(col, row) is { } t && !string.IsNullOrEmpty(t.Code))
                ShowMenu(grid, location, t.Kind, t.Code, t.Name);
            else
                otherwise?.Invoke(col, row, location);
        };
        // The tooltip callback is assigned, not added, so it replaces any callback set earlier.
        grid.CellNoteToolTip = (col, row) => targetAt(col, row) is { } t
            ? ToolTipOf(t.Kind, t.Code) : null;
    }

    /// 馬のチェック対象
    public static (CheckKind Kind, string Code, string Name)? UmaOf(RaceUma? h)
        => h is null ? null : (CheckKind.Uma, h.UmaCode, h.UmaName);

    // チェックマーク編集ダイアログ。OKで保存、Abortで削除
    public static void Edit(IWin32Window owner, CheckKind kind, string code, string name)
    {
        if (Service == null || string.IsNullOrEmpty(code)) return;
        // The current mark, or null, is passed to the dialog, and the using declaration disposes
        // the dialog after its result has been read.
        using var dlg = new FormCheckEdit(kind, name, Find(kind, code));
        // Any other result, for example Cancel, leaves the stored mark unchanged.
        switch (dlg.ShowDialog(owner))
        {
            case DialogResult.OK:
                Service.Save(new CheckMark
                {
                    Kind = kind, Code = code, Name = name,
                    Color = dlg.SelectedColor, Comment = dlg.CommentText,
                });
                break;
            case DialogResult.Abort:
                Service.Delete(kind, code);
                break;
        }
    }

    public static ToolStripMenuItem MenuItem(IWin32Window owner, CheckKind kind, string code, string name) =>
        new(CheckMark.KindName(kind), null, (_, _) => Edit(owner, kind, code, name));

    public static void ShowMenu(Control owner, System.Drawing.Point location,
        CheckKind kind, string code, string name)
    {
        if (Service == null || string.IsNullOrEmpty(code)) return;
        var menu = new ContextMenuStrip();
        // For a horse, the whole menu comes from UmaMenu and the method returns, so the check item
        // below is not added here.
        if (kind == CheckKind.Uma && MainOf(owner) is { } main)
        {
            // 馬は馬名メニューをそのまま出す
            UmaMenu.AddItems(menu, main, owner, code, name);
            ContextMenuDisposal.DisposeWhenClosed(menu);
            menu.Show(owner, location);
            return;
        }
        // A horse reaches this line only when there is no main form, so this branch is also
        // skipped for horses. Every non-jockey kind that reaches it is labelled 調教師.
        if (MainOf(owner) is { } mainForm)
        {
            var kindName = kind == CheckKind.Kishu ? "騎手" : "調教師";
            menu.Items.Add(kindName + "詳細", null, (_, _) =>
            {
                if (kind == CheckKind.Kishu) mainForm.ShowKishu(code);
                else mainForm.ShowChokyoshi(code);
            });
            menu.Items.Add(kindName + "戦歴", null, (_, _) =>
                mainForm.ShowRaceUmaSearch(kind == CheckKind.Kishu
                    ? new Domain.RaceUmaSearchCondition { KishuCode = code }
                    : new Domain.RaceUmaSearchCondition { ChokyoshiCode = code }));
            menu.Items.Add(new ToolStripSeparator());
        }
        menu.Items.Add(MenuItem(owner, kind, code, name));
        // Disposal is registered before Show, so closing the menu releases it.
        ContextMenuDisposal.DisposeWhenClosed(menu);
        menu.Show(owner, location);
    }

    // owner の属するフォーム（MDI子なら親）からメイン画面を取る
    private static FormMain? MainOf(Control c)
    {
        var form = c.FindForm();
        // The ?: operator binds more loosely than ??, so this returns the form itself when it is a
        // FormMain, otherwise its MDI parent if that is a FormMain, otherwise null.
        return form is null ? null : form as FormMain ?? form.MdiParent as FormMain;
    }

    // ラベル（馬名・騎手名等）の背景色・文字色を、チェック色があればそれへ、無ければ既定へ戻す
    public static void PaintLabel(Control label, CheckKind kind, string code)
    {
        // The else branch restores the defaults, so a label reused for another code loses the
        // previous mark's colors.
        if (Find(kind, code)?.Color is { } c)
        {
            label.BackColor = c;
            label.ForeColor = KeitoColors.TextColorOn(c);
        }
        else
        {
            label.BackColor = System.Drawing.Color.Transparent;
            label.ForeColor = System.Drawing.SystemColors.ControlText;
        }
    }
}
