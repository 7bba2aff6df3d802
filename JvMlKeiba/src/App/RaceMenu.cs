/*
 * Builds a context menu for one race, opens it at the given point, and disposes of it once it
 * closes. Each item calls back into FormMain to open the entry table, a movie, or a same-condition
 * search. Movie and search items appear only for JRA venues, and the search item also needs a
 * loaded Race. OpenMovie builds the movie URL, opens it in a fixed-size popup, and reports launch
 * failures on the main status bar.
 */
namespace JvMlKeiba.App;

using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

/// <summary>
/// レースを起点にするメニュー。出馬表・動画・同条件の検索を開く共通の入口。
///
/// <para>動画は既定ブラウザでは開かず、<see cref="BrowserLauncher.OpenPopupAsync"/> でポップアップとして開く。</para>
/// </summary>
public static class RaceMenu
{
    private const int MovieWidth = 1600;
    private const int MovieHeight = 900;

    /// <param name="entriesTab">出馬表を開くときに選ぶタブ（<see langword="null"/> なら既定）。</param>
    public static void Show(FormMain main, Control owner, Point location, RaceCode raceCode, Race race,
        string entriesTab = null)
    {
        // Every menu action goes through main, so with no main form no menu is shown.
        if (main is null)
        {
            return;
        }
        ContextMenuStrip menu = new();
        // entriesTab is captured and applied only when the item is clicked; null means the default
        // tab.
        menu.Items.Add("出馬表を開く", null, (_, _) => main.ShowEntries(raceCode, entriesTab));
        if (raceCode.Place.IsJra)
        {
            menu.Items.Add(new ToolStripSeparator());
            // This adds one movie item per kind. Each loop iteration has its own kind variable, so
            // each lambda opens its own kind.
            foreach ((PrcMovieKind kind, string caption) in PrcMovie.Kinds)
            {
                // owner.FindForm() is evaluated at click time to find the form that owns the
                // popup.
                menu.Items.Add($"動画（{caption}）", null,
                    (_, _) => OpenMovie(main, raceCode, kind, owner.FindForm()));
            }
            if (race is not null)
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("同条件の検索", null,
                    (_, _) => main.ShowRaceSearch(RaceSearchCondition.SameAs(race)));
            }
        }
        // 閉じたら破棄する。
        ContextMenuDisposal.DisposeWhenClosed(menu);
        menu.Show(owner, location);
    }

    /// <summary>結果が確定しているレースは出馬表を「結果」タブで開く。</summary>
    public static void ShowRace(FormMain main, Control owner, Point location, RaceCode raceCode, Race race)
        => Show(main, owner, location, raceCode, race, race is not null && race.DataKubun.HasResult ? "結果" : null);

    /// <summary>動画は既定ブラウザでは起動せず、<see cref="BrowserLauncher.OpenPopupAsync"/> のポップアップで開く。</summary>
    public static async void OpenMovie(FormMain main, RaceCode raceCode, PrcMovieKind kind, Form owner)
    {
        string url = PrcMovie.BuildUrl(raceCode, kind);
        // A null URL means no address could be built for this race and kind, so nothing opens and
        // no message is shown.
        if (url is null)
        {
            return;
        }
        try
        {
            // The popup is 1600×900 and is owned by the form passed in.
            await BrowserLauncher.OpenPopupAsync(url, MovieWidth, MovieHeight, owner);
        }
        catch (Win32Exception ex)
        {
            // Only Win32Exception is handled, and its message goes to FormMain's status bar.
            main.SetStatus($"動画を開けませんでした: {ex.Message}");
        }
    }
}
