using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JvMlKeiba.Store;

/// <summary>
/// IPAT の認証情報を口座ごとに Windows の資格情報マネージャー（汎用資格情報 "JvMlKeiba/IPAT/{口座Id}"）に置く。
/// 失敗は <see cref="Win32Exception"/>。
/// Windows でない（Mono）ときは資格情報マネージャーが無いので、同じ内容を DPAPI（ProtectedData, 現在のユーザー）で
/// 暗号化してユーザーのアプリデータのフォルダに置く。
/// </summary>
public static partial class IpatCredentialStore
{
    /// <summary>
    /// Each account gets its own target name. For example, account "A1" becomes
    /// "JvMlKeiba/IPAT/A1". Without Windows, FileOf turns this into the file
    /// "JvMlKeiba_IPAT_A1.bin".
    /// </summary>
    private const string TargetPrefix = "JvMlKeiba/IPAT/";

    /// <summary>口座が 1 つだったころの資格情報の名前。</summary>
    internal const string LegacyTarget = "JvMlKeiba/IPAT";

    /// <summary>口座の認証情報。無ければ <see cref="IpatCredential.Empty"/>。</summary>
    public static IpatCredential Read(string accountId) => Decode(ReadBlob(TargetPrefix + accountId));

    public static void Write(string accountId, IpatCredential credential) => WriteBlob(TargetPrefix + accountId, Encode(credential));

    public static void Delete(string accountId) => DeleteBlob(TargetPrefix + accountId);

    /// <summary>4 つの値を改行でつないだ UTF-8。</summary>
    internal static byte[] Encode(IpatCredential c) => Encoding.UTF8.GetBytes(string.Join("\n", c.InetId, c.KanyushaNo, c.Pin, c.Pars));

    internal static IpatCredential Decode(byte[]? blob)
    {
        // A null blob means nothing is stored (no credential or no file), so Empty is returned
        // instead of throwing.
        if (blob == null) return IpatCredential.Empty;
        var p = Encoding.UTF8.GetString(blob).Split('\n');
        // Fewer than four newline-separated fields, such as an empty or truncated blob, also reads
        // as Empty. Parts after the fourth are not used.
        return p.Length < 4 ? IpatCredential.Empty : new IpatCredential(p[0], p[1], p[2], p[3]);
    }

    /// <summary>
    /// Every platform other than Win32NT uses the DPAPI file in FileDir instead of the Credential
    /// Manager.
    /// </summary>
    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>Windows でないときの置き場所。</summary>
    internal static string FileDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JvMlKeiba", "ipat");

    /// <summary>
    /// Slashes in the target are replaced so they become part of the file name rather than
    /// subdirectories.
    /// </summary>
    private static string FileOf(string target) => Path.Combine(FileDir, target.Replace('/', '_') + ".bin");

    internal static byte[]? ReadBlob(string target)
    {
        if (!IsWindows)
        {
            var path = FileOf(target);
            // A missing file returns null, just like ERROR_NOT_FOUND on Windows. CurrentUser scope
            // means only the same user can unprotect the file.
            return File.Exists(path) ? ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser) : null;
        }
        if (!CredRead(target, CredTypeGeneric, 0, out var ptr))
        {
            var error = Marshal.GetLastWin32Error();
            // Not found is the normal "nothing stored" case. Every other error is raised.
            if (error == ErrorNotFound) return null;
            throw new Win32Exception(error);
        }
        try
        {
            // The buffer at ptr was allocated by CredRead. It must go back through CredFree in the
            // finally, even if copying throws.
            var cred = Marshal.PtrToStructure<Credential>(ptr);
            var blob = new byte[cred.CredentialBlobSize];
            // When the size is zero, no copy is made, so the blob pointer is never read.
            if (blob.Length > 0) Marshal.Copy(cred.CredentialBlob, blob, 0, blob.Length);
            return blob;
        }
        finally
        {
            CredFree(ptr);
        }
    }

    private static void WriteBlob(string target, byte[] blob)
    {
        if (!IsWindows)
        {
            Directory.CreateDirectory(FileDir);
            File.WriteAllBytes(FileOf(target), ProtectedData.Protect(blob, null, DataProtectionScope.CurrentUser));
            return;
        }
        // The array is pinned so the GC cannot move it while CredWrite reads it through the raw
        // address.
        var handle = GCHandle.Alloc(blob, GCHandleType.Pinned);
        try
        {
            var cred = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = blob.Length,
                CredentialBlob = handle.AddrOfPinnedObject(),
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName,
            };
            // Persist=LocalMachine keeps the credential across logon sessions on this machine. The
            // pin is released in the finally once the call returns.
            if (!CredWrite(ref cred, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            handle.Free();
        }
    }

    internal static void DeleteBlob(string target)
    {
        if (!IsWindows)
        {
            File.Delete(FileOf(target));
            return;
        }
        if (!CredDelete(target, CredTypeGeneric, 0))
        {
            var error = Marshal.GetLastWin32Error();
            // Deleting an account that has nothing stored is a no-op, not an error.
            if (error != ErrorNotFound) throw new Win32Exception(error);
        }
    }

    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// The field order and types must match the native CREDENTIALW layout. LastWritten stands in
    /// for the 8-byte FILETIME, and Attributes is never filled in here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    /// <summary>
    /// This frees only buffers that CredRead returned.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
