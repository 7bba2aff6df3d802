/*
 * Trainer list and its per-race entry marks.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.Dto;

/// <summary>調教師一覧。</summary>
public sealed class ChokyoshiList
{
    public bool IsEntryListOnly;
    public string RaceDate = "";
    public List<ChokyoshiListRow> Rows = new();
    public List<string> Places = new();
}

/// <summary>調教師の1レースへの出走(頭数と表示記号)。</summary>
public sealed class ChokyoshiRaceEntry
{
    public RaceCode RaceCode;
    public int UmaCount;
    /// <summary>出走頭数の表示記号(◯は1頭のみ、⑩+は10頭以上)。</summary>
    public string Mark => UmaCount switch { 1 => "○", >= 2 and <= 9 => ((char)('②' + UmaCount - 2)).ToString(), >= 10 => "⑩+", _ => "" };
}
