/*
 * Fixed-size value buffers. Each struct holds one fixed field of Length elements and exposes it
 * through a bounds-checked ref indexer and an AsSpan view. Storage is inline, so a struct's size
 * is Length times its element size, and copying the struct copies all of its elements. For
 * example, RaceUmaLapValues is 26 doubles, or 208 bytes. The Slots structs keep CourseSlot records
 * as raw bytes and reinterpret them with Unsafe.As. CourseSlot's packed layout must therefore stay
 * exactly CourseSlot.Size bytes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JvMlKeiba.Store.Computed;

// net48 では [InlineArray] が使えない（CS9171）ため、同じ型名・同じバイト配置の固定長バッファで持つ。
// 要素は ref インデクサで読み書きし、Span が要るところは AsSpan() で取る
// （AsSpan はポインタから作るので、スタック上の値か呼び出しの間だけ使うこと）。
// 構造体は固定長バッファに置けないので、Course…Slots は CourseSlot の大きさのバイト列を読み替える。

public unsafe struct AnalyticsCounts
{
    /// <summary>
    /// 485 ushort counts, or 970 bytes inline. Each count ranges from 0 to 65535.
    /// </summary>
    public const int Length = 485;
    private fixed ushort _e[Length];
    /// <summary>
    /// The (uint) cast turns a negative i into a large value, so one comparison rejects both i &lt;
    /// 0 and i &gt;= Length. For example, i = -1 becomes 4294967295 and throws. UnscopedRef is
    /// needed because the returned ref points into this struct's own storage.
    /// </summary>
    [UnscopedRef] public ref ushort this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    /// <summary>
    /// Although the method is readonly, the span is writable, so writes through it change the
    /// struct's elements.
    /// </summary>
    public readonly Span<ushort> AsSpan() { fixed (ushort* p = _e) return new Span<ushort>(p, Length); }
}

/// <summary>
/// The Ascii structs differ only in Length; their indexer and AsSpan work the same way.
/// </summary>
public unsafe struct Ascii1
{
    public const int Length = 1;
    private fixed byte _e[Length];
    [UnscopedRef] public ref byte this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<byte> AsSpan() { fixed (byte* p = _e) return new Span<byte>(p, Length); }
}

public unsafe struct Ascii10
{
    public const int Length = 10;
    private fixed byte _e[Length];
    [UnscopedRef] public ref byte this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<byte> AsSpan() { fixed (byte* p = _e) return new Span<byte>(p, Length); }
}

public unsafe struct Ascii16
{
    public const int Length = 16;
    private fixed byte _e[Length];
    [UnscopedRef] public ref byte this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<byte> AsSpan() { fixed (byte* p = _e) return new Span<byte>(p, Length); }
}

public unsafe struct Ascii2
{
    public const int Length = 2;
    private fixed byte _e[Length];
    [UnscopedRef] public ref byte this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<byte> AsSpan() { fixed (byte* p = _e) return new Span<byte>(p, Length); }
}

public unsafe struct Ascii3
{
    public const int Length = 3;
    private fixed byte _e[Length];
    [UnscopedRef] public ref byte this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<byte> AsSpan() { fixed (byte* p = _e) return new Span<byte>(p, Length); }
}

public unsafe struct Ascii4
{
    public const int Length = 4;
    private fixed byte _e[Length];
    [UnscopedRef] public ref byte this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<byte> AsSpan() { fixed (byte* p = _e) return new Span<byte>(p, Length); }
}

public unsafe struct Ascii5
{
    public const int Length = 5;
    private fixed byte _e[Length];
    [UnscopedRef] public ref byte this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<byte> AsSpan() { fixed (byte* p = _e) return new Span<byte>(p, Length); }
}

public unsafe struct Ascii8
{
    public const int Length = 8;
    private fixed byte _e[Length];
    [UnscopedRef] public ref byte this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<byte> AsSpan() { fixed (byte* p = _e) return new Span<byte>(p, Length); }
}

/// <summary>
/// 365 ushort counts, or 730 bytes; each count ranges from 0 to 65535.
/// </summary>
public unsafe struct ChokyoshiCounts
{
    public const int Length = 365;
    private fixed ushort _e[Length];
    [UnscopedRef] public ref ushort this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<ushort> AsSpan() { fixed (ushort* p = _e) return new Span<ushort>(p, Length); }
}

/// <summary>
/// 155 ushort counts, or 310 bytes.
/// </summary>
public unsafe struct ChokyoshiDerivedCounts
{
    public const int Length = 155;
    private fixed ushort _e[Length];
    [UnscopedRef] public ref ushort this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<ushort> AsSpan() { fixed (ushort* p = _e) return new Span<ushort>(p, Length); }
}

/// <summary>
/// 35 ushort counts, or 70 bytes.
/// </summary>
public unsafe struct CourseCornerPositionCounts
{
    public const int Length = 35;
    private fixed ushort _e[Length];
    [UnscopedRef] public ref ushort this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<ushort> AsSpan() { fixed (ushort* p = _e) return new Span<ushort>(p, Length); }
}

/// <summary>
/// 6 slots of 12 bytes each, or 72 bytes of storage.
/// </summary>
public unsafe struct CourseKyakushitsuSlots
{
    public const int Length = 6;
    /// <summary>
    /// The byte count is Length * CourseSlot.Size, so resizing CourseSlot without updating Size
    /// would misplace every slot after the first.
    /// </summary>
    private fixed byte _e[Length * CourseSlot.Size];
    /// <summary>
    /// The slot index is checked before it is scaled. For example, i = 5 maps to byte offset 60,
    /// while i = 6 throws instead of reaching past the buffer. Unsafe.As then views the 12 bytes at
    /// that offset as a CourseSlot.
    /// </summary>
    [UnscopedRef] public ref CourseSlot this[int i] => ref Unsafe.As<byte, CourseSlot>(ref _e[((uint)i < Length ? i : throw new IndexOutOfRangeException()) * CourseSlot.Size]);
    /// <summary>
    /// The span length counts CourseSlot elements, not bytes, so it covers Length slots only while
    /// sizeof(CourseSlot) equals CourseSlot.Size.
    /// </summary>
    public readonly Span<CourseSlot> AsSpan() { fixed (byte* p = _e) return new Span<CourseSlot>(p, Length); }
}

/// <summary>
/// Pack = 1 with two bytes followed by five ushorts gives 1 + 1 + 5 * 2 = 12 bytes, which matches
/// Size. Adding or retyping a field changes that total.
/// </summary>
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

    /// <summary>1枠のバイト数</summary>
    public const int Size = 12;
}

/// <summary>
/// 18 slots, or 18 * 12 = 216 bytes.
/// </summary>
public unsafe struct CourseUmabanSlots
{
    public const int Length = 18;
    private fixed byte _e[Length * CourseSlot.Size];
    [UnscopedRef] public ref CourseSlot this[int i] => ref Unsafe.As<byte, CourseSlot>(ref _e[((uint)i < Length ? i : throw new IndexOutOfRangeException()) * CourseSlot.Size]);
    public readonly Span<CourseSlot> AsSpan() { fixed (byte* p = _e) return new Span<CourseSlot>(p, Length); }
}

/// <summary>
/// 60 slots, or 60 * 12 = 720 bytes.
/// </summary>
public unsafe struct CourseWakubanKyakushitsuSlots
{
    public const int Length = 60;
    private fixed byte _e[Length * CourseSlot.Size];
    [UnscopedRef] public ref CourseSlot this[int i] => ref Unsafe.As<byte, CourseSlot>(ref _e[((uint)i < Length ? i : throw new IndexOutOfRangeException()) * CourseSlot.Size]);
    public readonly Span<CourseSlot> AsSpan() { fixed (byte* p = _e) return new Span<CourseSlot>(p, Length); }
}

/// <summary>
/// 21 doubles, or 168 bytes inline.
/// </summary>
public unsafe struct HanroDailyStatsValues
{
    public const int Length = 21;
    private fixed double _e[Length];
    [UnscopedRef] public ref double this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<double> AsSpan() { fixed (double* p = _e) return new Span<double>(p, Length); }
}

/// <summary>
/// 355 ushort counts, or 710 bytes.
/// </summary>
public unsafe struct HanshokuCounts
{
    public const int Length = 355;
    private fixed ushort _e[Length];
    [UnscopedRef] public ref ushort this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<ushort> AsSpan() { fixed (ushort* p = _e) return new Span<ushort>(p, Length); }
}

/// <summary>
/// 213 int sums, or 852 bytes; each sum ranges over the full int range rather than ushort.
/// </summary>
public unsafe struct HanshokuKyoriSums
{
    public const int Length = 213;
    private fixed int _e[Length];
    [UnscopedRef] public ref int this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<int> AsSpan() { fixed (int* p = _e) return new Span<int>(p, Length); }
}

/// <summary>
/// 108 ints, or 432 bytes.
/// </summary>
public unsafe struct KishuKyakushitsuValues
{
    public const int Length = 108;
    private fixed int _e[Length];
    [UnscopedRef] public ref int this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<int> AsSpan() { fixed (int* p = _e) return new Span<int>(p, Length); }
}

/// <summary>
/// 26 doubles, or 208 bytes.
/// </summary>
public unsafe struct RaceUmaLapValues
{
    public const int Length = 26;
    private fixed double _e[Length];
    [UnscopedRef] public ref double this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<double> AsSpan() { fixed (double* p = _e) return new Span<double>(p, Length); }
}

/// <summary>
/// 40 ushort counts, or 80 bytes.
/// </summary>
public unsafe struct RecentCounts
{
    public const int Length = 40;
    private fixed ushort _e[Length];
    [UnscopedRef] public ref ushort this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<ushort> AsSpan() { fixed (ushort* p = _e) return new Span<ushort>(p, Length); }
}

/// <summary>
/// Same 16-byte layout as Ascii16 under a different type name.
/// </summary>
public unsafe struct Utf8Mark
{
    public const int Length = 16;
    private fixed byte _e[Length];
    [UnscopedRef] public ref byte this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<byte> AsSpan() { fixed (byte* p = _e) return new Span<byte>(p, Length); }
}

/// <summary>
/// 57 doubles, or 456 bytes.
/// </summary>
public unsafe struct WoodDailyStatsValues
{
    public const int Length = 57;
    private fixed double _e[Length];
    [UnscopedRef] public ref double this[int i] => ref _e[(uint)i < Length ? i : throw new IndexOutOfRangeException()];
    public readonly Span<double> AsSpan() { fixed (double* p = _e) return new Span<double>(p, Length); }
}
