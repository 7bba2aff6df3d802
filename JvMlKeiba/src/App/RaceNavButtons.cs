/*
 * Manages toolbar buttons that move from the current race to a neighbouring race on the same day.
 * Moves go either by race number at the same venue or by post time across venues. It also adds one
 * button per other venue that jumps to the same race number there. Reload reads the day's JRA
 * races once, sorts them by post time, and stores them with the current code. Click handlers then
 * only search this cached list and pass the target code to the navigate callback. Items must
 * already be on the strip before Reload runs, because venue buttons are inserted right after
 * _sepPlaces' position there; otherwise they go to the start.
 */
namespace JvMlKeiba.App;

using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

/// <summary>
/// レース移動ボタン「前｜次」「前(時刻順)｜次(時刻順)」と競馬場ボタン群。
/// </summary>
internal sealed class RaceNavButtons
{
    private readonly FormMain _main;
    private readonly ToolStrip _strip;
    private readonly System.Action<RaceCode> _navigate;
    private readonly ToolStripButton _prev;
    private readonly ToolStripButton _next;
    private readonly ToolStripButton _prevTime;
    private readonly ToolStripButton _nextTime;
    /// <summary>
    /// This one separator instance is kept across reloads and marks where venue buttons are
    /// inserted.
    /// </summary>
    private readonly ToolStripSeparator _sepPlaces = new();
    /// <summary>
    /// Keeps the venue buttons so the next Reload can remove them from the strip and dispose of
    /// them.
    /// </summary>
    private readonly List<ToolStripButton> _placeButtons = new();
    /// <summary>
    /// Set by Reload, and all four move buttons work relative to it.
    /// </summary>
    private RaceCode _current;
    /// <summary>その開催日のレース（発走時刻順）。Reload のたびに1回だけ読み、ボタン入力では読まない。</summary>
    private List<Race> _dayRaces = new();

    public RaceNavButtons(FormMain main, ToolStrip strip, int iconSize, System.Action<RaceCode> navigate)
    {
        _main = main;
        _strip = strip;
        _navigate = navigate;
        _prev = Button("前", ToolIcons.Prev(iconSize), "同じ競馬場の前のレース", () => ByRaceNumber(-1));
        _next = Button("次", ToolIcons.Next(iconSize), "同じ競馬場の次のレース", () => ByRaceNumber(1));
        _prevTime = Button("前(時刻順)", ToolIcons.PrevTime(iconSize), "発走時刻が1つ前のレース（競馬場をまたぐ）", () => ByTime(-1));
        _nextTime = Button("次(時刻順)", ToolIcons.NextTime(iconSize), "発走時刻が1つ後のレース（競馬場をまたぐ）", () => ByTime(1));
    }

    /// <summary>呼び出し側が自分のツールバーへ並べる順に返す（前｜次　前(時刻順)｜次(時刻順)　，　競馬場群）。</summary>
    public ToolStripItem[] Items => new ToolStripItem[]
    {
        _prev, _next, new ToolStripSeparator(),
        _prevTime, _nextTime,
        _sepPlaces,
    };

    private static ToolStripButton Button(string text, Image image, string tip, System.Action click)
    {
        ToolStripButton b = new(text, image)
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = tip,
        };
        // The click handler ignores its sender and arguments and just runs the action passed in.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// 当日のレース一覧を1回だけ読み直し、移動ボタンの有効状態と競馬場ボタン群を作り直す。
    /// </summary>
    public void Reload(RaceCode current)
    {
        _current = current;
        // Races with a post time come first, ordered by time. Ties are broken by the ordinal order
        // of the race code string, so two races at the same time always keep the same order.
        _dayRaces = _main.Services.Race.GetByRaceDate(current.RaceDate, jraOnly: true)
            .OrderBy(r => r.HassoTime.HasValue ? 0 : 1).ThenBy(r => r.HassoAsDateTime)
            .ThenBy(r => r.RaceCode.Value, System.StringComparer.Ordinal).ToList();
        // at is -1 when the current race is not in the day's JRA list. Then all move buttons are
        // disabled and no venue buttons are built.
        int at = IndexOf(current);
        // "Previous" is enabled only if the number one lower exists at the same venue. For
        // example, 5R is enabled only if 4R is stored; gaps are not skipped.
        _prev.Enabled = at >= 0 && Find(_dayRaces[at].RaceCode.Place.Code, _dayRaces[at].RaceCode.RaceNumber - 1) >= 0;
        _next.Enabled = at >= 0 && Find(_dayRaces[at].RaceCode.Place.Code, _dayRaces[at].RaceCode.RaceNumber + 1) >= 0;
        // The earliest race in time order has no predecessor, so index 0 disables it.
        _prevTime.Enabled = at > 0;
        _nextTime.Enabled = at >= 0 && at < _dayRaces.Count - 1;
        foreach (ToolStripButton button in _placeButtons)
        {
            // Old venue buttons are removed before rebuilding, so they do not pile up on the strip
            // across reloads.
            _strip.Items.Remove(button);
            button.Dispose();
        }
        _placeButtons.Clear();
        _sepPlaces.Visible = false;
        if (at < 0)
        {
            return;
        }
        RaceCode here = _dayRaces[at].RaceCode;
        int insertAt = _strip.Items.IndexOf(_sepPlaces) + 1;
        // This takes each other venue that raced that day once (the first Place per code) and
        // sorts them by code in ordinal order.
        foreach (Place place in _dayRaces
            .Select(r => r.RaceCode.Place)
            .Where(p => p.Code != here.Place.Code)
            .GroupBy(p => p.Code).Select(g => g.First())
            .OrderBy(p => p.Code, System.StringComparer.Ordinal))
        {
            // This looks for the same race number at the other venue. For example, from Tokyo 11R,
            // the other venue's button targets its 11R. If that race does not exist, the button is
            // still shown but disabled.
            int found = Find(place.Code, here.RaceNumber);
            ToolStripButton button = new(place.ToS())
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Enabled = found >= 0,
                ToolTipText = $"{place.ToS()}{here.RaceNumber}R",
            };
            if (found >= 0)
            {
                // Copying to a local gives each button's lambda its own fixed target.
                RaceCode target = _dayRaces[found].RaceCode;
                button.Click += (_, _) => _navigate(target);
            }
            // insertAt is incremented after each insert, so the buttons keep their sorted order
            // after the separator.
            _strip.Items.Insert(insertAt++, button);
            _placeButtons.Add(button);
        }
        // The separator is shown only when at least one other venue has a button.
        _sepPlaces.Visible = _placeButtons.Count > 0;
    }

    private int IndexOf(RaceCode raceCode)
        => _dayRaces.FindIndex(r => r.RaceCode.Value == raceCode.Value);

    private int Find(string placeCode, int raceNumber)
        => _dayRaces.FindIndex(r => r.RaceCode.Place.Code == placeCode && r.RaceCode.RaceNumber == raceNumber);

    private void ByRaceNumber(int delta)
    {
        int at = IndexOf(_current);
        if (at < 0)
        {
            return;
        }
        // This uses the same lookup as Reload's enable check, so if the target is gone the click
        // does nothing.
        int nextAt = Find(_dayRaces[at].RaceCode.Place.Code, _dayRaces[at].RaceCode.RaceNumber + delta);
        if (nextAt >= 0)
        {
            _navigate(_dayRaces[nextAt].RaceCode);
        }
    }

    // 前(時刻順)/次(時刻順) — _dayRaces は発走時刻順（時刻不明は末尾）に並べてあるので、隣をそのまま使う。
    private void ByTime(int delta)
    {
        int at = IndexOf(_current);
        // The bounds check makes clicks at either end do nothing. Races without a post time are at
        // the end, so "next" from the last timed race reaches them.
        if (at < 0 || at + delta < 0 || at + delta >= _dayRaces.Count)
        {
            return;
        }
        _navigate(_dayRaces[at + delta].RaceCode);
    }
}
