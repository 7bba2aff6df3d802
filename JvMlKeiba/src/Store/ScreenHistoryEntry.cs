/*
 * Keeps a most-recent-first list of screens, identified by Kind and Args compared ordinally. Push
 * moves an entry to the front without duplicates and trims the list to max.
 */
using System.Collections.Generic;

namespace JvMlKeiba.Store;

/// <summary>
/// 戻るボタンで戻れる画面。Kind で画面を区別し、Args はその画面を開く条件を
/// タブ区切りで直列化したもの（直前の条件を引き継いで新規に開いている画面は
/// それなりに長い条件を持つ）
/// </summary>
public sealed class ScreenHistoryEntry
{
    public string Kind { get; set; } = "";
    public string Args { get; set; } = "";
    /// <summary>
    /// Title plays no part in SameScreen, so entries that differ only in title count as the same
    /// screen.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// 同じ画面かどうか。種別が同じでも条件が違えば別物として扱う
    /// （同じ種別の画面を条件を変えて開く導線があるため）
    /// </summary>
    public bool SameScreen(ScreenHistoryEntry other)
        => other != null
           && string.Equals(Kind, other.Kind, StringComparison.Ordinal)
           && string.Equals(Args, other.Args, StringComparison.Ordinal);

    /// <summary>
    /// 戻る履歴に積む共通処理。先頭から既訪問のものを取り除いてから積むので、
    /// 戻る〜別画面開く〜戻る…で履歴が膨らまない。固定 Kind で戻り行き先を
    /// 処理する既存ロジックと、Kind/Args の契約をこの1箇所に集約する
    /// （無制限だと戻る押せば永久に積まれ、履歴の意味が消える）
    /// </summary>
    public static void Push(List<ScreenHistoryEntry> list, ScreenHistoryEntry entry, int max)
    {
        // This removes every earlier copy, so the screen appears once, at the front.
        list.RemoveAll(e => e.SameScreen(entry));
        list.Insert(0, entry);
        // With max 3 and four entries after the insert, index 3 is dropped; with max 0 the list
        // ends up empty, including the new entry.
        if (list.Count > max) list.RemoveRange(max, list.Count - max);
    }
}
