using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain;

/// <summary>
/// ペース指数 (PCI) の表記。値が無いか 0 なら空文字。
/// </summary>
public static class Pci
{
    /// <summary>
    /// Both null and 0 give an empty string; otherwise the value is formatted to 2 digits.
    /// </summary>
    public static string Text(double? pci)
        => pci is not (null or 0) ? PyMath.Format(pci.Value, 2) : "";
}
