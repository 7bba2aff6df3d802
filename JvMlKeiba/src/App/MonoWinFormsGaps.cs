// Mono の System.Windows.Forms (と net48 の BCL) に無い .NET のメンバーを、ここ一か所で C# 14 の拡張メンバーとして補う。
// 値は 96 dpi (等倍) のときの素直な意味: LogicalToDeviceUnits(x) = x、DeviceDpi = 96。
// フォームの中の修飾なし呼び出し (LogicalToDeviceUnits(8)、DeviceDpi) は下の global using static が受ける。
global using static JvMlKeiba.App.MonoWinFormsGaps;

using System.Numerics;
using System.Runtime.CompilerServices;

namespace JvMlKeiba.App
{
/// <summary>
/// Every member returns the value that holds at 96 dpi, or stores a value that nothing here draws.
/// </summary>
public static class MonoWinFormsGaps
{
    public const int LogicalDpi = 96;

    /// <summary>修飾なしの <c>DeviceDpi</c> (Control の中から)。</summary>
    public static int DeviceDpi => LogicalDpi;

    /// <summary>修飾なしの <c>LogicalToDeviceUnits(v)</c> (Control の中から)。</summary>
    public static int LogicalToDeviceUnits(int value) => value;

    public static Size LogicalToDeviceUnits(Size value) => value;

    private static SystemColorMode _colorMode = SystemColorMode.Classic;

    // 設定値を持たないプロパティ (PlaceholderText など) の置き場
    private static readonly ConditionalWeakTable<object, Dictionary<string, object?>> Attached = new();

    /// <summary>
    /// A ConditionalWeakTable does not keep its owner alive, so the stored values go away with the
    /// control. A value that was never set reads as default: false for bools, null for strings.
    /// </summary>
    private static T? Get<T>(object owner, string name) =>
        Attached.TryGetValue(owner, out var d) && d.TryGetValue(name, out var v) ? (T?)v : default;

    private static void Set(object owner, string name, object? value) => Attached.GetOrCreateValue(owner)[name] = value;

    /// <summary>
    /// These members serve calls made through an instance (c.DeviceDpi). They return the same
    /// values as the static members above, so both call forms agree.
    /// </summary>
    extension(Control c)
    {
        public int DeviceDpi => LogicalDpi;

        public int LogicalToDeviceUnits(int value) => value;

        public Size LogicalToDeviceUnits(Size value) => value;
    }

    extension(TextBox t)
    {
        /// <summary>Mono の TextBox は描かない: 値だけ持つ。</summary>
        public string PlaceholderText
        {
            get => Get<string>(t, "PlaceholderText") ?? "";
            set => Set(t, "PlaceholderText", value);
        }
    }

    extension(TabControl.TabPageCollection pages)
    {
        /// <summary>Mono の AddRange は配列 1 つだけを受ける: params で並べて渡せるようにする。</summary>
        public void AddRange(params TabPage[] items)
        {
            foreach (var item in items) pages.Add(item);
        }
    }

    extension(FolderBrowserDialog d)
    {
        /// <summary>Mono のダイアログは Description を本文に出す: 値だけ持つ。</summary>
        public bool UseDescriptionForTitle
        {
            get => Get<bool>(d, "UseDescriptionForTitle");
            set => Set(d, "UseDescriptionForTitle", value);
        }
    }

    extension(Application)
    {
        /// <summary>.NET 9 の配色モード。Mono では SetColorMode で選んだ値 (既定 Classic)。</summary>
        public static SystemColorMode ColorMode => _colorMode;

        // The mode is one static value for the whole process. ColorMode only echoes the last value
        // set here.
        public static void SetColorMode(SystemColorMode mode) => _colorMode = mode;
    }

    extension(double)
    {
        // NaN and both infinities are not finite. Every other double is.
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(BigInteger b)
    {
        /// <summary>2 の補数で表すのに要るビット数 (符号ビットを除く)。</summary>
        public long GetBitLength()
        {
            // For negative b, -(b + 1) is the bitwise complement. So -1 gives 0 bits, -8 becomes 7
            // and gives 3 bits, and 8 gives 4 bits.
            var v = b.Sign < 0 ? -(b + 1) : b;
            long n = 0;
            while (!v.IsZero) { v >>= 1; n++; }
            return n;
        }
    }
}
}

// Polyfill の BitOperations は internal なので、その拡張も internal に (全ファイルから見える大域名前空間に) 置く
internal static class BitOperationsGaps
{
    extension(BitOperations)
    {
        public static int TrailingZeroCount(ulong value)
        {
            // Zero has no set bit, so the result is the full 64-bit width. Otherwise it counts the
            // low zero bits, e.g. 40 (binary 101000) gives 3.
            if (value == 0) return 64;
            var n = 0;
            while ((value & 1) == 0) { value >>= 1; n++; }
            return n;
        }

        // The cast keeps the bit pattern, so a negative long counts its two's complement bits,
        // e.g. -8 gives 3.
        public static int TrailingZeroCount(long value) => TrailingZeroCount((ulong)value);
    }
}

namespace System.Windows.Forms
{
    /// <summary>.NET 9 の Application.ColorMode の値 (Mono の WinForms には無い)。</summary>
    public enum SystemColorMode
    {
        Classic = 0,
        System = 1,
        Dark = 2,
    }
}
