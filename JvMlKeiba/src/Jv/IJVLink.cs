/*
 * Declares a late-bound COM dispatch interface. Each call is routed by the DispId on its member,
 * not by declaration order or name, and string parameters are marshaled as BSTR. Integer results
 * are returned to the caller as the COM side gives them. Ref and out parameters carry counts,
 * sizes and strings back from the callee.
 */
using System.Runtime.InteropServices;

namespace JvMlKeiba.Jv;

/// <summary>
/// The Guid identifies the COM interface, and InterfaceIsIDispatch makes every call go through
/// IDispatch.
/// </summary>
[ComImport]
[Guid("2AB1774C-0C41-11D7-916F-0003479BEB3F")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IJVLink
{
    [DispId(1)]
    int JVSetSavePath([MarshalAs(UnmanagedType.BStr)] string savepath);

    [DispId(4)]
    int JVInit([MarshalAs(UnmanagedType.BStr)] string sid);

    [DispId(5)]
    int JVClose();

    [DispId(6)]
    int JVSetUIProperties();

    /// <summary>
    /// readcount and downloadcount are ref, so the call can overwrite the caller's variables;
    /// lastfiletimestamp comes back as an out string.
    /// </summary>
    [DispId(7)]
    int JVOpen(
        [MarshalAs(UnmanagedType.BStr)] string dataspec,
        [MarshalAs(UnmanagedType.BStr)] string fromdate,
        int option,
        ref int readcount,
        ref int downloadcount,
        [MarshalAs(UnmanagedType.BStr)] out string lastfiletimestamp);

    [DispId(8)]
    int JVStatus();

    /// <summary>
    /// buff and filename are out strings filled by the callee; size is ref, so its value can change
    /// across the call.
    /// </summary>
    [DispId(9)]
    int JVRead(
        [MarshalAs(UnmanagedType.BStr)] out string buff,
        ref int size,
        [MarshalAs(UnmanagedType.BStr)] out string filename);

    [DispId(10)]
    int JVRTOpen(
        [MarshalAs(UnmanagedType.BStr)] string dataspec,
        [MarshalAs(UnmanagedType.BStr)] string key);

    [DispId(11)]
    void JVCancel();

    [DispId(19)]
    void JVSkip();

    /// <summary>
    /// DispIds are not in declaration order (19 precedes 16 here); the id alone picks the member
    /// that is invoked.
    /// </summary>
    [DispId(16)]
    string m_JVLinkVersion
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }

    /// <summary>
    /// Write-only property; setting it passes an int to the COM object.
    /// </summary>
    [DispId(21)]
    int ParentHWnd { set; }

    [DispId(25)]
    int JVFukuFile(
        [MarshalAs(UnmanagedType.BStr)] string pattern,
        [MarshalAs(UnmanagedType.BStr)] string filepath);
}
