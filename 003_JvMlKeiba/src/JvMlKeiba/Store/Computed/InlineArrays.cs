using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JvMlKeiba.Store.Computed;

[InlineArray(485)]
public struct AnalyticsCounts
{
    private ushort _e;
}

[InlineArray(1)]
public struct Ascii1
{
    private byte _e;
}

[InlineArray(10)]
public struct Ascii10
{
    private byte _e;
}

[InlineArray(16)]
public struct Ascii16
{
    private byte _e;
}

[InlineArray(2)]
public struct Ascii2
{
    private byte _e;
}

[InlineArray(3)]
public struct Ascii3
{
    private byte _e;
}

[InlineArray(4)]
public struct Ascii4
{
    private byte _e;
}

[InlineArray(5)]
public struct Ascii5
{
    private byte _e;
}

[InlineArray(8)]
public struct Ascii8
{
    private byte _e;
}

[InlineArray(365)]
public struct ChokyoshiCounts
{
    private ushort _e;
}

[InlineArray(155)]
public struct ChokyoshiDerivedCounts
{
    private ushort _e;
}

[InlineArray(35)]
public struct CourseCornerPositionCounts
{
    private ushort _e;
}

[InlineArray(6)]
public struct CourseKyakushitsuSlots
{
    private CourseSlot _e;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct CourseSlot
{
    public byte Key1;
    public byte Key2;
    public ushort Total;
    public ushort Chaku1;
    public ushort Chaku2;
    public ushort Chaku3;
    public ushort Chakugai;
}

[InlineArray(18)]
public struct CourseUmabanSlots
{
    private CourseSlot _e;
}

[InlineArray(60)]
public struct CourseWakubanKyakushitsuSlots
{
    private CourseSlot _e;
}

[InlineArray(21)]
public struct HanroDailyStatsValues
{
    private double _e;
}

[InlineArray(355)]
public struct HanshokuCounts
{
    private ushort _e;
}

[InlineArray(213)]
public struct HanshokuKyoriSums
{
    private int _e;
}

[InlineArray(108)]
public struct KishuKyakushitsuValues
{
    private int _e;
}

[InlineArray(26)]
public struct RaceUmaLapValues
{
    private double _e;
}

[InlineArray(40)]
public struct RecentCounts
{
    private ushort _e;
}

[InlineArray(16)]
public struct Utf8Mark
{
    private byte _e;
}

[InlineArray(57)]
public struct WoodDailyStatsValues
{
    private double _e;
}
