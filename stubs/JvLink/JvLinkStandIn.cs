// Stand-in for JV-Link (JRA-VAN's COM server), which can't be had here: JvLinkClient.EnsureHost
// creates it where the JV-Link ActiveX control is not registered (always on Mono). It serves
// JV-Data files from a folder (AppConfig.JvLinkDataDir) with the return codes JvLinkClient relies on:
//   <folder>/<data spec>/<kind 2><kubun 1><save 1><yyyyMMddHHmmss>.jvd — fixed-length cp932 records
//   ending in CRLF; the 14 digits are the file's timestamp.
// JVOpen picks the files of each 4-letter spec newer than fromtime (up to the end of a
// "from-to" range); JVRTOpen picks, from <folder>/<spec>/, the records whose race key
// (bytes 11..) starts with the given date or race code. It never reaches JRA-VAN.
using System.Globalization;
using System.Text;

namespace JvMlKeiba.Jv;

public sealed class JvLinkStandIn : IJVLink
{
    private static readonly Encoding Sjis = Encoding.GetEncoding(932);
    private readonly string _root;
    private readonly Queue<(string Name, Queue<byte[]> Records)> _files = new();
    private (string Name, Queue<byte[]> Records)? _current;

    public JvLinkStandIn(string root) => _root = root;

    /// <summary>JV-Link の ActiveX が登録されているか（Mono は COM を作れず NotImplementedException）。</summary>
    public static bool IsComRegistered()
    {
        try { return Type.GetTypeFromProgID("JVDTLab.JVLink") != null; }
        catch (NotImplementedException) { return false; }
    }

    public string m_JVLinkVersion => "0100";

    public int ParentHWnd { set { } }

    public int JVSetSavePath(string savepath) => 0;

    public int JVInit(string sid) => 0;

    /// <summary>JV-Link の設定画面の代わり: 配っているフォルダを示すだけ（設定するものはない）。</summary>
    public int JVSetUIProperties()
    {
        MessageBox.Show("JV-Link の代わり（stubs/JvLink）: 次のフォルダの JV-Data を配っています。\n" + _root
            + "\n\nフォルダは設定 JvLinkDataDir（JvMlKeiba.json）で変えられます。", "JV-Link の設定");
        return 0;
    }

    public int JVClose()
    {
        _files.Clear();
        _current = null;
        return 0;
    }

    public int JVOpen(string dataspec, string fromdate, int option, ref int readcount, ref int downloadcount, out string lastfiletimestamp)
    {
        JVClose();
        var range = fromdate.Split('-');
        var from = range[0].PadRight(14, '0');
        var to = range.Length > 1 ? range[1].PadRight(14, '0') : null;
        var picked = new List<(string Stamp, string Path)>();
        for (var i = 0; i + 4 <= dataspec.Length; i += 4)
        {
            var dir = Path.Combine(_root, dataspec.Substring(i, 4));
            if (!Directory.Exists(dir)) continue;
            foreach (var path in Directory.GetFiles(dir, "*.jvd"))
            {
                var stamp = StampOf(path);
                if (stamp != null && string.CompareOrdinal(stamp, from) > 0 && (to == null || string.CompareOrdinal(stamp, to) <= 0))
                    picked.Add((stamp, path));
            }
        }
        readcount = picked.Count;
        downloadcount = 0;
        lastfiletimestamp = picked.Count == 0 ? "" : picked.Max(p => p.Stamp)!;
        if (picked.Count == 0) return -1;
        foreach (var (_, path) in picked.OrderBy(p => p.Stamp, StringComparer.Ordinal).ThenBy(p => p.Path, StringComparer.Ordinal))
            _files.Enqueue((Path.GetFileName(path), new Queue<byte[]>(Records(File.ReadAllBytes(path)))));
        return 0;
    }

    public int JVRTOpen(string dataspec, string key)
    {
        JVClose();
        var dir = Path.Combine(_root, dataspec);
        if (!Directory.Exists(dir)) return -1;
        var wanted = Encoding.ASCII.GetBytes(key);
        foreach (var path in Directory.GetFiles(dir, "*.jvd").OrderBy(p => p, StringComparer.Ordinal))
        {
            var records = Records(File.ReadAllBytes(path))
                .Where(r => r.Length >= 11 + wanted.Length && r.AsSpan(11, wanted.Length).SequenceEqual(wanted)).ToList();
            if (records.Count > 0) _files.Enqueue((Path.GetFileName(path), new Queue<byte[]>(records)));
        }
        return _files.Count == 0 ? -1 : 0;
    }

    /// <summary>ダウンロードは要らない（ファイルは手元にある）ので、常に 0 件済み。</summary>
    public int JVStatus() => 0;

    /// <summary>レコードなら長さ、ファイルの切れ目は -1、全部読み終えたら 0。</summary>
    public int JVRead(out string buff, ref int size, out string filename)
    {
        buff = "";
        filename = _current?.Name ?? "";
        if (_current is { } file && file.Records.Count > 0)
        {
            var record = file.Records.Dequeue();
            buff = Sjis.GetString(record);
            size = record.Length;
            return record.Length;
        }
        if (_current != null)
        {
            _current = null;
            return -1;
        }
        if (_files.Count == 0) return 0;
        _current = _files.Dequeue();
        return JVRead(out buff, ref size, out filename);
    }

    /// <summary>読んでいるファイルの残りを飛ばす。</summary>
    public void JVSkip() => _current?.Records.Clear();

    public void JVCancel() => JVClose();

    /// <summary>勝負服の画像: 絵は描かず、服色の文字を載せた無地の画像を書く。服色が空なら -1（No Image）。</summary>
    public int JVFukuFile(string pattern, string filepath)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return -1;
        using var bitmap = new Bitmap(50, 50);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.DrawString(pattern, SystemFonts.DefaultFont, Brushes.Black, new RectangleF(0, 0, 50, 50));
        }
        bitmap.Save(filepath, System.Drawing.Imaging.ImageFormat.Bmp);
        return 0;
    }

    private static string? StampOf(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        if (name.Length < 18) return null;
        var stamp = name.Substring(4, 14);
        return long.TryParse(stamp, NumberStyles.None, CultureInfo.InvariantCulture, out _) ? stamp : null;
    }

    /// <summary>CRLF で区切ったレコード（CRLF を含む）。</summary>
    private static IEnumerable<byte[]> Records(byte[] data)
    {
        var start = 0;
        for (var i = 0; i + 1 < data.Length; i++)
        {
            if (data[i] != '\r' || data[i + 1] != '\n') continue;
            yield return data.AsSpan(start, i + 2 - start).ToArray();
            start = i + 2;
            i++;
        }
    }
}
