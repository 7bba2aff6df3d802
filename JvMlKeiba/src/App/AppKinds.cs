/*
 * Shared enums, delegates and interfaces for the entries, training-list, race-history and horse
 * screens. IEntriesColumnLender extends IEntriesColumnSource. A lender first describes its groups,
 * titles and column ids. It then answers per-cell questions addressed by a group index and an item
 * index inside that group. The two delegates take the same (group, item) pair and have the same
 * shapes as TabCellText and TabSortKey, so those methods can be bound to them.
 */
using System.Drawing;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>
/// Ordinals follow declaration order, so inserting a member shifts every later value;
/// Haron10..Haron2 and Lap10..Lap1 count downward.
/// </summary>
internal enum ChokyoListCol
{
    Date,
    Youbi,
    Time,
    Place,
    Course,
    WoodCourse,
    Mawari,
    UmaName,
    SexAge,
    Chokyoshi,
    Haron10,
    Haron9,
    Haron8,
    Haron7,
    Haron6,
    Haron5,
    Haron4,
    Haron3,
    Haron2,
    Lap10,
    Lap9,
    Lap8,
    Lap7,
    Lap6,
    Lap5,
    Lap4,
    Lap3,
    Lap2,
    Lap1,
    Hensachi4,
    Hensachi1,
    NextDate,
    NextPlace,
    NextRaceNumber,
    NextRaceName,
    NextNinki,
    NextChakujun,
}

/// <summary>
/// style is passed by ref, so the callee can change how the cell is drawn while returning its text.
/// </summary>
internal delegate string EntriesCellText(RaceUma h, int group, int item, ref CellStyle style);

internal enum EntriesGroupChoice
{
    Columns,
    Whole,
    None,
}

internal enum EntriesLeft
{
    Basic,
    Result,
    None,
}

internal delegate EntriesSortKey EntriesSortKeyOf(int group, int item);

/// <summary>
/// Per-cell members take a RaceUma plus the same (group, item) pair. Members with nullable returns
/// can report that a cell has no such target.
/// </summary>
internal interface IEntriesColumnLender : IEntriesColumnSource
{
    GridColumn[] TabColumns(int group);
    string TabCellText(RaceUma h, int group, int item, ref CellStyle style);
    EntriesSortKey TabSortKey(int group, int item);
    RaceUma TabPastRun(RaceUma h, int group, int item);
    bool TabOpenCell(RaceUma h, int group, int item);
    (CheckKind Kind, string? Code, string? Name)? TabCheckTargetAt(RaceUma h, int group, int item);
    string TabToolTipAt(RaceUma h, int group, int item);
    bool TabIsMarkAt(int group, int item);
    bool TabIsUmaNameAt(int group, int item);
    SeisekiMasterTarget? TabMasterTargetAt(RaceUma h, int group, int item);
    ShokinMasterTarget? TabShokinTargetAt(RaceUma h, int group, int item);
}

/// <summary>
/// GroupCount bounds the group index that the other members take. PastRunNumber is nullable, so a
/// group can have no number.
/// </summary>
internal interface IEntriesColumnSource
{
    string Id { get; }
    string Title { get; }
    string GroupId(int group);
    IReadOnlyList<string> ColumnIds(int group);
    int GroupCount { get; }
    string GroupTitle(int group);
    IReadOnlyList<string> Captions(int group);
    bool IsLendable(int group);
    int? PastRunNumber(int group);
}

/// <summary>
/// Key returns double?, so an item can yield no sort value; Ascending gives the direction.
/// </summary>
internal interface IGridSortKey<T>
{
    Func<T, double?> Key { get; }
    bool Ascending { get; }
}

internal interface IPreparedChild
{
    void PrepareBeforeShow();
}

internal interface IUmaMarkEditor
{
    void EditMark(RaceUma h, OddsGrid grid, Point location);
}

internal interface IUmaMenuHost
{
    void ShowUmaMenu(RaceUma h, OddsGrid grid, Point location);
}

/// <summary>
/// Pagerank has the same value as PageRank. The two compare equal, and a switch cannot have a case
/// for each.
/// </summary>
public enum PercentileMetric
{
    PageRank,
    Rating,
    Ri,
    Pagerank = PageRank,
}

/// <summary>
/// Ordinals follow declaration order, so adding a column in the middle renumbers every later one.
/// </summary>
internal enum RaceHistoryCol
{
    Date,
    Place,
    RaceNumber,
    UmaName,
    RaceName,
    Shubetsu,
    Jouken,
    GradeJoukenChanged,
    Kigo,
    Juryo,
    Course,
    CourseKubun,
    KyoriDiff,
    Tenko,
    Baba,
    Tousu,
    Waku,
    Umaban,
    Mark,
    Odds,
    Ninki,
    Chakujun,
    Kinryo,
    Minarai,
    Kishu,
    KishuRank,
    KishuChanged,
    Chokyoshi,
    ChokyoshiRank,
    Blinker,
    Bataiju,
    Zougen,
    DaysSinceLastRace,
    RotationCategory,
    Time,
    TimeDiff,
    Corner1,
    Corner2,
    Corner3,
    Corner4,
    Agari,
    Pci,
    Pci3,
    Rpci,
    PciPace,
    Kyakushitsu,
    Corner4InnerOrder,
    Ri,
    Fi,
    Li,
    LevelMember,
    LevelResult,
    AiteUmaName,
    Shoukin,
}

internal enum SummaryRowOrder
{
    Key,
    KeyDescending,
    Wins,
}

internal enum UmaPage
{
    Detail,
    Chokyo,
    Ketto,
    IndexGraph,
    Analysis,
    ChokyoGraph,
    /// <summary>馬詳細（Detail の別名）。</summary>
    Uma = Detail,
}
