/*
 * Holds a name, a sub line, and back and text colors for one cell.
 */
using System.Drawing;

namespace JvMlKeiba.Controls;

public struct KettoCell
{
    public string Name;
    public string Sub;
    public Color Back;
    public Color Text;
}
