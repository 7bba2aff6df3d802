/*
 * Adds static members to Marshal, Math, Array and double as C# 14 extension blocks. Calls written
 * as Marshal.StringToCoTaskMemUTF8(...) or double.Parse(span, ...) then compile unchanged against
 * .NET Framework 4.8.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace JvMlKeiba.Training;

/// <summary>
/// .NET Framework 4.8 に無い BCL の静的メソッド（Polyfill にも無いもの）。呼ぶところは .NET のときのまま。
/// </summary>
internal static class Net48
{
    extension(Marshal)
    {
        // Writes the UTF-8 bytes followed by a single zero byte into CoTaskMem. The caller frees
        // the block with Marshal.FreeCoTaskMem.
        public static nint StringToCoTaskMemUTF8(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            var p = Marshal.AllocCoTaskMem(bytes.Length + 1);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            Marshal.WriteByte(p, bytes.Length, 0);
            return p;
        }

        // Counts bytes up to the first zero to find the length, so the input must be
        // zero-terminated. A null pointer gives null.
        public static string? PtrToStringUTF8(nint p)
        {
            if (p == 0) return null;
            var length = 0;
            while (Marshal.ReadByte(p, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(p, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    extension(Math)
    {
        public static double Log2(double x) => Math.Log(x, 2);
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (var i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    extension(double)
    {
        // The bytes are decoded as ASCII, so any byte above 0x7F becomes '?' before parsing.
        public static double Parse(ReadOnlySpan<byte> utf8, NumberStyles style, IFormatProvider provider) =>
            double.Parse(Encoding.ASCII.GetString(utf8.ToArray()), style, provider);
    }
}
