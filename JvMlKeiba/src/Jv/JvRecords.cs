/*
 * Cuts a byte stream of fixed-length, CRLF-terminated records into single records, reads or
 * patches header fields in place, and turns each known record kind into a domain object.
 * SplitRecords uses the two-character kind at the start of each record to look up its length in
 * RecordSize. Each Parse method then runs the same three steps. ToText decodes exactly that many
 * bytes with code page 932, SetDataB fills a JVData_Struct record, and the fields are converted to
 * value objects. Whenever ToText fails, a parser returns a freshly constructed, empty object
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Jv;

public static class JvRecords
{
    /// <summary>
    /// Code page 932 is the Japanese Shift_JIS encoding, used to decode whole records into text.
    /// The header accessors below read single-byte ASCII fields by byte offset instead.
    /// </summary>
    private static readonly Encoding Sjis = Encoding.GetEncoding(932);
    /// <summary>
    /// Byte offset of the 8-character announcement-time field that HappyoTimeOf reads and
    /// SetHappyoTime overwrites.
    /// </summary>
    private const int HappyoOffset = 27;

    /// <summary>
    /// Key returned by TimeKey when the announcement time has no value, so that every record still
    /// gets an 8-character key.
    /// </summary>
    public const string NoTimeKey = "99999999";
    /// <summary>
    /// The 16-character race code spans bytes 11 through 26 and ends exactly at HappyoOffset, which
    /// is why RaceCodeOf checks the length against HappyoOffset.
    /// </summary>
    private const int RaceCodeOffset = 11;

    /// <summary>
    /// Byte length of each record kind, counting the trailing CRLF. Kinds not listed here fall back
    /// to RecordKinds in RecordSize.
    /// </summary>
    private static readonly Dictionary<string, int> Sizes = new()
    {
        ["O1"] = 962, ["O2"] = 2042, ["O3"] = 2654, ["O4"] = 4031, ["O5"] = 12293, ["O6"] = 83285,
        ["RA"] = 1272, ["SE"] = 555, ["HR"] = 719, ["TC"] = 45, ["WE"] = 42, ["AV"] = 78, ["WH"] = 847,
        ["JC"] = 161, ["CC"] = 50,
    };

    /// <summary>レコード種別の長さ。不明なら 0。</summary>
    public static int RecordSize(string kind)
        => kind is not null
            ? (Sizes.TryGetValue(kind, out var n) ? n : RecordKinds.Find(kind)?.Length ?? 0)
            : 0;

    /// <summary>
    /// Returns "" when there are fewer than two bytes, so callers can test for an empty kind
    /// instead of catching an exception.
    /// </summary>
    public static string RecordKind(byte[] raw)
        => raw is { Length: >= 2 } ? Encoding.ASCII.GetString(raw, 0, 2) : "";

    /// <summary>
    /// Yields "" unless the buffer reaches at least byte HappyoOffset + 8, that is, 35 bytes.
    /// </summary>
    public static string HappyoTimeOf(byte[] raw)
        => raw is { Length: >= HappyoOffset + 8 } ? Encoding.ASCII.GetString(raw, HappyoOffset, 8) : "";

    /// <summary>
    /// The data-kind code is the single byte at index 2, right after the two-character record kind.
    /// </summary>
    public static string DataKubunOf(byte[] raw)
        => raw is { Length: >= 3 } ? Encoding.ASCII.GetString(raw, 2, 1) : "";

    /// <summary>
    /// Overwrites the announcement time in place in the caller's buffer. Encoding.ASCII replaces
    /// any non-ASCII character with '?'.
    /// </summary>
    public static void SetHappyoTime(byte[] raw, string mmddhhmm)
    {
        // A buffer that is too short or a value that is not exactly 8 characters is ignored
        // silently, and the buffer is left unchanged.
        if (raw is null || raw.Length < HappyoOffset + 8) return;
        if (mmddhhmm is null || mmddhhmm.Length != 8) return;
        Encoding.ASCII.GetBytes(mmddhhmm, 0, 8, raw, HappyoOffset);
    }

    /// <summary>
    /// Reads the time field and wraps it in an Mdhm, so a missing or blank time ends up as
    /// NoTimeKey through TimeKey.
    /// </summary>
    public static string TimeKeyOf(byte[] raw) => TimeKey(new Mdhm(HappyoTimeOf(raw)));

    public static string TimeKey(Mdhm happyo) => happyo.HasValue ? happyo.Code : NoTimeKey;

    public static string RaceCodeOf(byte[] raw)
        => raw is { Length: >= HappyoOffset } ? Encoding.ASCII.GetString(raw, RaceCodeOffset, 16) : "";

    /// <summary>
    /// Returns the index of the CR in the first CR LF pair at or after from, or -1. The i + 1 &lt;
    /// Length bound keeps the LF check inside the array.
    /// </summary>
    private static int IndexOfCrLf(byte[] data, int from)
    {
        for (var i = from; i + 1 < data.Length; i++)
        {
            if (data[i] == 0x0D && data[i + 1] == 0x0A) return i;
        }
        return -1;
    }

    /// <summary>
    /// A null input gives an empty list. On any framing failure the method stops and returns the
    /// records read so far, without throwing.
    /// </summary>
    public static List<byte[]> SplitRecords(byte[] data)
    {
        var list = new List<byte[]>();
        if (data is null) return list;
        int pos = 0;
        while (pos + 2 <= data.Length)
        {
            // The first two bytes at pos select the length. For example, a kind mapped to 45 takes
            // bytes pos through pos+44, and pos then advances by 45.
            int sz = RecordSize(Encoding.ASCII.GetString(data, pos, 2));
            // When the kind is unknown, it skips past the next CRLF and tries again there. If no
            // CRLF remains, the rest of the data is dropped.
            if (sz <= 0)
            {
                var nl = IndexOfCrLf(data, pos);
                if (nl < 0) break;
                pos = nl + 2;
                continue;
            }
            // A record cut short at the end of the data ends the scan.
            if (pos + sz > data.Length) break;
            // A known kind whose computed end is not CR LF also ends the scan, because the length
            // table and the data disagree and later offsets cannot be trusted.
            if (data[pos + sz - 2] != 0x0D || data[pos + sz - 1] != 0x0A) break;
            // Each record is copied into its own array, so callers can modify it, for example with
            // SetHappyoTime, without touching data.
            var rec = new byte[sz];
            System.Buffer.BlockCopy(data, pos, rec, 0, sz);
            list.Add(rec);
            pos += sz;
        }
        return list;
    }

    /// <summary>
    /// Trims ASCII control characters and spaces (anything at or below ' ') plus the ideographic
    /// space U+3000 from both ends. Null or empty input gives "".
    /// </summary>
    public static string TrimJa(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        int a = 0, b = s.Length - 1;
        while (a <= b && (s[a] <= ' ' || s[a] == '\u3000')) a++;
        while (b >= a && (s[b] <= ' ' || s[b] == '\u3000')) b--;
        // For an all-blank string of length 3, a stops at 3 and b at 2, so Substring(3, 0) returns
        // "".
        return s.Substring(a, b - a + 1);
    }

    /// <summary>
    /// Takes the first 8 characters of the race code, or fewer if the code is shorter.
    /// </summary>
    public static string RaceCodeDate(string raceCode) => VoSub(raceCode, 0, 8);

    /// <summary>範囲を超える分は切り詰め、開始位置が範囲外なら空を返す。</summary>
    private static string VoSub(string s, int start, int len)
    {
        // A start at or past the end, or a null or empty string, gives "" instead of an exception.
        // For example, VoSub("ABCD", 2, 5) is clipped to length 2 and returns "CD".
        if (string.IsNullOrEmpty(s) || start >= s.Length) return "";
        if (start + len > s.Length) len = s.Length - start;
        return s.Substring(start, len);
    }

    /// <summary>
    /// Joins the RACE_ID fields in order into the 16-character race-code string.
    /// </summary>
    private static string RaceIdToCode(JVData_Struct.RACE_ID id)
        => id.Year + id.MonthDay + id.JoCD + id.Kaiji + id.Nichiji + id.RaceNum;

    /// <summary>
    /// Shares its name with the Mdhm type and joins month, day, hour and minute into the code
    /// passed to new Mdhm(...).
    /// </summary>
    private static string Mdhm(JVData_Struct.MDHM t) => t.Month + t.Day + t.Hour + t.Minute;

    /// <summary>
    /// The announcement time carries no year, so the year comes from the race code.
    /// </summary>
    internal static DateTime HappyoToDateTime(RaceCode raceCode, Mdhm happyo)
    {
        var y = raceCode.Year;
        // An announcement in month 12 for a race whose RaceDate month is 01 falls in the previous
        // year. For example, a January race in year Y with happyo month 12 uses Y-1. A year of 0
        // is left unchanged.
        if (y > 0 && VoSub(raceCode.RaceDate, 4, 2) == "01" && VoSub(happyo.Code, 0, 2) == "12") y--;
        return happyo.ToDateTime(y);
    }

    private static int ToInt(string s) => VoUtilToInt(s);
    /// <summary>
    /// Trims the input and parses it with the invariant culture. Null, blank or unparsable text
    /// gives 0, which AddPayKumi and PayUmaban then treat as "no payout".
    /// </summary>
    private static long ToLong(string s)
        => long.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0L;

    /// <summary>
    /// Same rule as ToLong, but for int. Values out of range also give 0.
    /// </summary>
    private static int VoUtilToInt(string s)
        => int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    // ───────── パース ─────────
    // どれも「既知の定長で切る → 内部パーサで構造体化 → 値オブジェクトへ」の三段。

    private static bool ToText(byte[] raw, string kind, out string text)
    {
        // The text is set to "" before any check, so the out parameter is always assigned.
        text = "";
        var size = RecordSize(kind);
        // Fails when the kind has no known size or the buffer is shorter than that size. A longer
        // buffer is accepted, and only its first size bytes are decoded.
        if (size <= 0 || raw is null || raw.Length < size) return false;
        text = Sjis.GetString(raw, 0, size);
        return true;
    }

    public static O1Snapshot ParseO1(byte[] raw)
    {
        var s = new O1Snapshot();
        if (!ToText(raw, "O1", out var t)) return s;
        var r = new JVData_Struct.JV_O1_ODDS_TANFUKUWAKU();
        r.SetDataB(ref t);
        s.DataKubun = new OddsDataKubun(TrimJa(r.head.DataKubun));
        // The make date is the three string parts joined with no separator.
        s.MakeDate = r.head.MakeDate.Year + r.head.MakeDate.Month + r.head.MakeDate.Day;
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.TorokuTosu = ToInt(r.TorokuTosu);
        s.ShussoTosu = ToInt(r.ShussoTosu);
        s.TanshoFlag = new HatsubaiFlag(r.TanshoFlag);
        s.FukushoFlag = new HatsubaiFlag(r.FukushoFlag);
        s.WakurenFlag = new HatsubaiFlag(r.WakurenFlag);
        s.TotalHyosuTansho = ToLong(r.TotalHyosuTansho);
        s.TotalHyosuFukusho = ToLong(r.TotalHyosuFukusho);
        s.TotalHyosuWakuren = ToLong(r.TotalHyosuWakuren);
        var tan = new List<TanshoEntry>();
        // Slots whose Umaban has no value are skipped, so the arrays hold only the horses that are
        // present. The same rule applies to the Kumi loops below.
        foreach (var e in r.OddsTanshoInfo)
        {
            var u = new Umaban(e.Umaban);
            if (!u.HasValue) continue;
            tan.Add(new TanshoEntry { Umaban = u, Odds = new Odds(e.Odds), Ninki = new Ninki(e.Ninki) });
        }
        var fuk = new List<FukushoEntry>();
        foreach (var e in r.OddsFukushoInfo)
        {
            var u = new Umaban(e.Umaban);
            if (!u.HasValue) continue;
            fuk.Add(new FukushoEntry { Umaban = u, OddsLow = new Odds(e.OddsLow), OddsHigh = new Odds(e.OddsHigh), Ninki = new Ninki(e.Ninki) });
        }
        var wak = new List<KumiEntry>();
        foreach (var e in r.OddsWakurenInfo)
        {
            var k = new Kumi(e.Kumi);
            if (!k.HasValue) continue;
            wak.Add(new KumiEntry { Kumi = k, Odds = new Odds(e.Odds), Ninki = new Ninki(e.Ninki) });
        }
        s.Tansho = tan.ToArray();
        s.Fukusho = fuk.ToArray();
        s.Wakuren = wak.ToArray();
        return s;
    }

    public static O2Snapshot ParseO2(byte[] raw)
    {
        var s = new O2Snapshot();
        if (!ToText(raw, "O2", out var t)) return s;
        var r = new JVData_Struct.JV_O2_ODDS_UMAREN();
        r.SetDataB(ref t);
        s.DataKubun = new OddsDataKubun(TrimJa(r.head.DataKubun));
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.TorokuTosu = ToInt(r.TorokuTosu);
        s.ShussoTosu = ToInt(r.ShussoTosu);
        s.UmarenFlag = new HatsubaiFlag(r.UmarenFlag);
        s.TotalHyosuUmaren = ToLong(r.TotalHyosuUmaren);
        var list = new List<KumiEntry>();
        foreach (var e in r.OddsUmarenInfo)
        {
            var k = new Kumi(e.Kumi);
            if (!k.HasValue) continue;
            list.Add(new KumiEntry { Kumi = k, Odds = new Odds(e.Odds), Ninki = new Ninki(e.Ninki) });
        }
        s.Umaren = list.ToArray();
        return s;
    }

    public static O3Snapshot ParseO3(byte[] raw)
    {
        var s = new O3Snapshot();
        if (!ToText(raw, "O3", out var t)) return s;
        var r = new JVData_Struct.JV_O3_ODDS_WIDE();
        r.SetDataB(ref t);
        s.DataKubun = new OddsDataKubun(TrimJa(r.head.DataKubun));
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.TorokuTosu = ToInt(r.TorokuTosu);
        s.ShussoTosu = ToInt(r.ShussoTosu);
        s.WideFlag = new HatsubaiFlag(r.WideFlag);
        s.TotalHyosuWide = ToLong(r.TotalHyosuWide);
        var list = new List<WideEntry>();
        foreach (var e in r.OddsWideInfo)
        {
            var k = new Kumi(e.Kumi);
            if (!k.HasValue) continue;
            list.Add(new WideEntry { Kumi = k, OddsLow = new Odds(e.OddsLow), OddsHigh = new Odds(e.OddsHigh), Ninki = new Ninki(e.Ninki) });
        }
        s.Wide = list.ToArray();
        return s;
    }

    public static O4Snapshot ParseO4(byte[] raw)
    {
        var s = new O4Snapshot();
        if (!ToText(raw, "O4", out var t)) return s;
        var r = new JVData_Struct.JV_O4_ODDS_UMATAN();
        r.SetDataB(ref t);
        s.DataKubun = new OddsDataKubun(TrimJa(r.head.DataKubun));
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.TorokuTosu = ToInt(r.TorokuTosu);
        s.ShussoTosu = ToInt(r.ShussoTosu);
        s.UmatanFlag = new HatsubaiFlag(r.UmatanFlag);
        s.TotalHyosuUmatan = ToLong(r.TotalHyosuUmatan);
        var list = new List<KumiEntry>();
        foreach (var e in r.OddsUmatanInfo)
        {
            var k = new Kumi(e.Kumi);
            if (!k.HasValue) continue;
            list.Add(new KumiEntry { Kumi = k, Odds = new Odds(e.Odds), Ninki = new Ninki(e.Ninki) });
        }
        s.Umatan = list.ToArray();
        return s;
    }

    public static SanrenSnapshot ParseO5(byte[] raw)
    {
        var s = new SanrenSnapshot();
        if (!ToText(raw, "O5", out var t)) return s;
        var r = new JVData_Struct.JV_O5_ODDS_SANREN();
        r.SetDataB(ref t);
        s.DataKubun = new OddsDataKubun(TrimJa(r.head.DataKubun));
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.TorokuTosu = ToInt(r.TorokuTosu);
        s.ShussoTosu = ToInt(r.ShussoTosu);
        s.Flag = new HatsubaiFlag(r.SanrenpukuFlag);
        s.TotalHyosu = ToLong(r.TotalHyosuSanrenpuku);
        var list = new List<KumiEntry>();
        foreach (var e in r.OddsSanrenInfo)
        {
            var k = new Kumi(e.Kumi);
            if (!k.HasValue) continue;
            list.Add(new KumiEntry { Kumi = k, Odds = new Odds(e.Odds), Ninki = new Ninki(e.Ninki) });
        }
        s.Kumis = list.ToArray();
        return s;
    }

    public static SanrenSnapshot ParseO6(byte[] raw)
    {
        // Ordered is set before the size check, so even an empty result from an O6 record is
        // marked as ordered, while ParseO5 leaves it at its default.
        var s = new SanrenSnapshot { Ordered = true };
        if (!ToText(raw, "O6", out var t)) return s;
        var r = new JVData_Struct.JV_O6_ODDS_SANRENTAN();
        r.SetDataB(ref t);
        s.DataKubun = new OddsDataKubun(TrimJa(r.head.DataKubun));
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.TorokuTosu = ToInt(r.TorokuTosu);
        s.ShussoTosu = ToInt(r.ShussoTosu);
        s.Flag = new HatsubaiFlag(r.SanrentanFlag);
        s.TotalHyosu = ToLong(r.TotalHyosuSanrentan);
        var list = new List<KumiEntry>();
        foreach (var e in r.OddsSanrentanInfo)
        {
            var k = new Kumi(e.Kumi);
            if (!k.HasValue) continue;
            list.Add(new KumiEntry { Kumi = k, Odds = new Odds(e.Odds), Ninki = new Ninki(e.Ninki) });
        }
        s.Kumis = list.ToArray();
        return s;
    }

    public static HaraimodoshiData ParseHR(byte[] raw)
    {
        var s = new HaraimodoshiData();
        if (!ToText(raw, "HR", out var t)) return s;
        var r = new JVData_Struct.JV_HR_PAY();
        r.SetDataB(ref t);
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        // Copies flags 0 through 8, where only the exact string "1" counts as true. This indexes
        // nine entries of both the record arrays and the snapshot arrays.
        for (int i = 0; i < 9; i++)
        {
            s.Fuseiritsu[i] = r.FuseiritsuFlag[i] == "1";
            s.Tokubarai[i] = r.TokubaraiFlag[i] == "1";
        }
        // A "1" at position i means number i+1 is added. For example, HenkanUma[2] == "1" adds 3
        // to HenkanUmaban.
        for (int i = 0; i < r.HenkanUma.Length; i++) if (r.HenkanUma[i] == "1") s.HenkanUmaban.Add(i + 1);
        for (int i = 0; i < r.HenkanWaku.Length; i++) if (r.HenkanWaku[i] == "1") s.HenkanWakuban.Add(i + 1);
        for (int i = 0; i < r.HenkanDoWaku.Length; i++) if (r.HenkanDoWaku[i] == "1") s.HenkanDoWaku.Add(i + 1);
        s.Tansho = PayUmaban(r.PayTansho);
        s.Fukusho = PayUmaban(r.PayFukusho);
        // Bracket-quinella payouts arrive as PAY_INFO1, so their Umaban field is read as a
        // combination string.
        s.Wakuren = PayKumiOfUmabanField(r.PayWakuren);

        var umaren = new List<HaraimodoshiItem>();
        foreach (var p in r.PayUmaren) AddPayKumi(umaren, p.Kumi, p.Pay, p.Ninki);
        var wide = new List<HaraimodoshiItem>();
        foreach (var p in r.PayWide) AddPayKumi(wide, p.Kumi, p.Pay, p.Ninki);
        var umatan = new List<HaraimodoshiItem>();
        foreach (var p in r.PayUmatan) AddPayKumi(umatan, p.Kumi, p.Pay, p.Ninki);
        s.Umaren = umaren.ToArray();
        s.Wide = wide.ToArray();
        s.Umatan = umatan.ToArray();

        var sp = new List<HaraimodoshiItem>();
        var st = new List<HaraimodoshiItem>();
        foreach (var p in r.PaySanrenpuku) AddPayKumi(sp, p.Kumi, p.Pay, p.Ninki);
        foreach (var p in r.PaySanrentan) AddPayKumi(st, p.Kumi, p.Pay, p.Ninki);
        s.Sanrenpuku = sp.ToArray();
        s.Sanrentan = st.ToArray();
        return s;
    }

    /// <summary>
    /// Entries are added only when the combination has a value and the payout parses to more than
    /// 0. Blank or zero slots in the fixed-size record are therefore dropped.
    /// </summary>
    private static void AddPayKumi(List<HaraimodoshiItem> into, string kumi, string pay, string ninki)
    {
        var k = new Kumi(kumi);
        var p = ToLong(pay);
        if (k.HasValue && p > 0) into.Add(new HaraimodoshiItem(k.Code, p, new Ninki(ninki)));
    }

    /// <summary>
    /// Uses the same filter as AddPayKumi, but reads the key as a single horse number and stores
    /// its Code.
    /// </summary>
    private static HaraimodoshiItem[] PayUmaban(JVData_Struct.PAY_INFO1[] src)
    {
        var list = new List<HaraimodoshiItem>();
        foreach (var e in src)
        {
            var u = new Umaban(e.Umaban);
            var p = ToLong(e.Pay);
            if (u.HasValue && p > 0) list.Add(new HaraimodoshiItem(u.Code, p, new Ninki(e.Ninki)));
        }
        return list.ToArray();
    }
    private static HaraimodoshiItem[] PayKumiOfUmabanField(JVData_Struct.PAY_INFO1[] src)
    {
        var list = new List<HaraimodoshiItem>();
        foreach (var e in src) AddPayKumi(list, e.Umaban, e.Pay, e.Ninki);
        return list.ToArray();
    }

    public static PostTimeChange ParseTC(byte[] raw)
    {
        var s = new PostTimeChange();
        if (!ToText(raw, "TC", out var t)) return s;
        var r = new JVData_Struct.JV_TC_INFO();
        r.SetDataB(ref t);
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        // The hour and minute strings are joined, so "15" and "40" become "1540" before they are
        // wrapped in HassoTime.
        s.HassoTime = new HassoTime(r.TCInfoAfter.Ji + r.TCInfoAfter.Fun);
        s.HassoTimeBefore = new HassoTime(r.TCInfoBefore.Ji + r.TCInfoBefore.Fun);
        return s;
    }

    public static WeatherInfo ParseWE(byte[] raw)
    {
        var s = new WeatherInfo();
        if (!ToText(raw, "WE", out var t)) return s;
        var r = new JVData_Struct.JV_WE_WEATHER();
        r.SetDataB(ref t);
        // Built from the race-id parts without RaceNum, so all weather records of one meeting day
        // share this key.
        s.OpenKey = r.id.Year + r.id.MonthDay + r.id.JoCD + r.id.Kaiji + r.id.Nichiji;
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.HenkoId = (r.HenkoID ?? "").Trim();
        s.Tenko = new Tenko(r.TenkoBaba.TenkoCD);
        s.ShibaBaba = new Baba(r.TenkoBaba.ShibaBabaCD);
        s.DirtBaba = new Baba(r.TenkoBaba.DirtBabaCD);
        return s;
    }

    public static Scratch ParseAV(byte[] raw)
    {
        var s = new Scratch();
        if (!ToText(raw, "AV", out var t)) return s;
        var r = new JVData_Struct.JV_AV_INFO();
        r.SetDataB(ref t);
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.Umaban = new Umaban(r.Umaban);
        s.Bamei = TrimJa(r.Bamei);
        // The kind of scratch comes from the header's data-kind field, not from a field in the
        // record body.
        s.Kubun = new ShussoTorikeshi(TrimJa(r.head.DataKubun));
        return s;
    }

    public static BataijuAnnouncement ParseWH(byte[] raw)
    {
        var s = new BataijuAnnouncement();
        if (!ToText(raw, "WH", out var t)) return s;
        var r = new JVData_Struct.JV_WH_BATAIJU();
        r.SetDataB(ref t);
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        foreach (var e in r.BataijuInfo)
        {
            var u = new Umaban(e.Umaban);
            if (!u.HasValue) continue;
            // Entries are keyed by the numeric horse number. A later entry with the same number
            // overwrites an earlier one.
            s.ByUmaban[u.ToI] = new Bataiju(e.BaTaiju, e.ZogenFugo, e.ZogenSa);
        }
        return s;
    }

    public static KishuChange ParseJC(byte[] raw)
    {
        var s = new KishuChange();
        if (!ToText(raw, "JC", out var t)) return s;
        var r = new JVData_Struct.JV_JC_INFO();
        r.SetDataB(ref t);
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.Umaban = new Umaban(r.Umaban);
        s.Kinryo = new Kinryo(r.JCInfoAfter.Futan);
        // The codes are trimmed with plain Trim, while the jockey name uses TrimJa so that
        // ideographic spaces are removed as well.
        s.KishuCode = (r.JCInfoAfter.KishuCode ?? "").Trim();
        s.KishuName = TrimJa(r.JCInfoAfter.KishuName);
        s.MinaraiCode = (r.JCInfoAfter.MinaraiCD ?? "").Trim();
        return s;
    }

    public static CourseChange ParseCC(byte[] raw)
    {
        var s = new CourseChange();
        if (!ToText(raw, "CC", out var t)) return s;
        var r = new JVData_Struct.JV_CC_INFO();
        r.SetDataB(ref t);
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.HappyoTime = new Mdhm(Mdhm(r.HappyoTime));
        s.Kyori = new Kyori(r.CCInfoAfter.Kyori);
        s.Track = new Track(r.CCInfoAfter.TruckCd);
        return s;
    }

    public static Race ParseRA(byte[] raw)
    {
        var s = new Race();
        if (!ToText(raw, "RA", out var t)) return s;
        var r = new JVData_Struct.JV_RA_RACE();
        r.SetDataB(ref t);
        s.RaceCode = new RaceCode(RaceIdToCode(r.id));
        s.DataKubun = new RaceDataKubun(TrimJa(r.head.DataKubun));
        // 正式名称は本題を主、表示名は略称を主にし、空なら互いをフォールバックに使う。
        var hon = NameText.Normalize(TrimJa(r.RaceInfo.Hondai));
        var ryaku = NameText.Normalize(TrimJa(r.RaceInfo.Ryakusho10));
        s.RaceName = ryaku != "" ? ryaku : hon;
        s.RaceNameFull = hon != "" ? hon : ryaku;
        s.Hondai = hon;
        s.Fukudai = NameText.Normalize(TrimJa(r.RaceInfo.Fukudai));
        s.Ryakusho6 = NameText.Normalize(TrimJa(r.RaceInfo.Ryakusho6));
        s.HassoTime = new HassoTime(r.HassoTime);
        s.HassoTimeBefore = new HassoTime(r.HassoTimeBefore);
        s.Kyori = new Kyori(r.Kyori);
        s.Track = new Track(r.TrackCD);
        s.CourseKubun = new CourseKubun(r.CourseKubunCD);
        // Only element 4 of JokenCD is passed, together with the grade code.
        s.Joken = new Joken(r.JokenInfo.JokenCD[4], r.GradeCD);
        s.Shubetsu = new Shubetsu(r.JokenInfo.ShubetsuCD);
        s.Kigo = new Kigo(r.JokenInfo.KigoCD);
        s.Juryo = new Juryo(r.JokenInfo.JuryoCD);
        s.Nkai = ToInt(r.RaceInfo.Nkai);
        s.RecordUp = new RecordUpKubun(r.RecordUpKubun);
        // A null corner array is treated as empty. Corners whose number does not parse to a value
        // above 0, or whose order string is blank, are left out.
        s.CornerOrders = (r.CornerInfo ?? System.Array.Empty<JVData_Struct.CORNER_INFO>())
            .Where(c => ToInt(c.Corner) > 0 && !string.IsNullOrWhiteSpace(c.Juni))
            .Select(c => CornerOrder.Of(ToInt(c.Corner), ToInt(c.Shukaisu), c.Juni)).ToArray();
        // Only the first five prize strings are kept.
        s.Honshoukin = (r.Honshokin ?? System.Array.Empty<string>()).Take(5).Select(v => new Shoukin(v)).ToArray();
        s.TorokuTosu = ToInt(r.TorokuTosu);
        s.ShussoTosu = ToInt(r.ShussoTosu);
        s.NyusenTosu = (r.NyusenTosu ?? "").Trim();
        // Lap entries are trimmed but none are removed, so blank laps remain as "" and the array
        // length follows the record.
        s.LapTimes = (r.LapTime ?? System.Array.Empty<string>()).Select(x => (x ?? "").Trim()).ToArray();
        s.HaronS3 = new Haron(r.HaronTimeS3);
        s.HaronS4 = new Haron(r.HaronTimeS4);
        s.HaronL3 = new Haron(r.HaronTimeL3);
        s.HaronL4 = new Haron(r.HaronTimeL4);
        s.Tenko = new Tenko(r.TenkoBaba.TenkoCD);
        s.ShibaBaba = new Baba(r.TenkoBaba.ShibaBabaCD);
        s.DirtBaba = new Baba(r.TenkoBaba.DirtBabaCD);
        return s;
    }
}
