/*
 * Per-race odds snapshots, one class per bet family, each holding the race key, HappyoTime, head
 * counts, sale flags, vote totals and an array of entries. Most lookups scan their entry array
 * linearly and return the first match. SanrenSnapshot instead builds a dictionary keyed by
 * Kumi.Code on first use. Each snapshot reads confirmation from DataKubun and turns HappyoTime
 * into a DateTime through JvRecords.HappyoToDateTime together with RaceCode. Arrays start empty,
 * so lookups on an unfilled snapshot return -1 or false rather than throwing.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.Jv;

/// <summary>単勝・複勝・枠連オッズ + 各発売フラグ + 各票数合計。</summary>
public sealed class O1Snapshot
{
    public RaceCode RaceCode;
    public string MakeDate = "";
    public OddsDataKubun DataKubun;
    public Mdhm HappyoTime;
    public int TorokuTosu;
    public int ShussoTosu;
    public TanshoEntry[] Tansho = [];
    public FukushoEntry[] Fukusho = [];
    public KumiEntry[] Wakuren = [];
    public HatsubaiFlag TanshoFlag;
    public HatsubaiFlag FukushoFlag;
    public HatsubaiFlag WakurenFlag;
    public long TotalHyosuTansho;
    public long TotalHyosuFukusho;
    public long TotalHyosuWakuren;

    /// <summary>
    /// Searches Tansho only and returns the position of the first entry whose horse number equals
    /// umaban, or -1; the index must not be used on Fukusho.
    /// </summary>
    public int IndexOfUmaban(int umaban)
    {
        for (int i = 0; i < Tansho.Length; i++)
            if (Tansho[i].Umaban.ToI == umaban) return i;
        return -1;
    }

    /// <summary>
    /// When no horse matches, entry is left as default and false is returned.
    /// </summary>
    public bool FindFukusho(int umaban, out FukushoEntry entry)
    {
        for (int i = 0; i < Fukusho.Length; i++)
        {
            if (Fukusho[i].Umaban.ToI == umaban) { entry = Fukusho[i]; return true; }
        }
        entry = default;
        return false;
    }

    /// <summary>
    /// Either argument order matches, so (3,5) and (5,3) find the same entry; a equal to b can
    /// match a pair drawn from one frame.
    /// </summary>
    public bool FindWakuren(int a, int b, out KumiEntry entry)
    {
        for (int i = 0; i < Wakuren.Length; i++)
        {
            var k = Wakuren[i].Kumi;
            if ((k.Item(0) == a && k.Item(1) == b) || (k.Item(0) == b && k.Item(1) == a))
            {
                entry = Wakuren[i]; return true;
            }
        }
        entry = default;
        return false;
    }

    /// <summary>
    /// OddsTimeText uses this to choose between the confirmed label and the label stamped with the
    /// announcement time.
    /// </summary>
    public bool IsConfirmed => DataKubun.IsConfirmed;

    /// <summary>
    /// Recomputed on each read from RaceCode and HappyoTime; OddsTimeText formats it as HH:mm.
    /// </summary>
    public DateTime HappyoAsDateTime => JvRecords.HappyoToDateTime(RaceCode, HappyoTime);

    /// <summary>オッズ表示用のタイトル文字列。確定オッズ=「確定オッズ」/途中=「オッズ HH:mm 時点」</summary>
    public string OddsTimeText => IsConfirmed ? "確定オッズ" : $"オッズ {HappyoAsDateTime:HH:mm} 時点";
}

/// <summary>馬連オッズ。</summary>
public sealed class O2Snapshot
{
    public RaceCode RaceCode;
    public OddsDataKubun DataKubun;
    public Mdhm HappyoTime;
    public int TorokuTosu;
    public int ShussoTosu;
    public KumiEntry[] Umaren = [];
    public HatsubaiFlag UmarenFlag;
    public long TotalHyosuUmaren;

    /// <summary>
    /// Order-insensitive pair search that skips entries whose two members are equal, so (4,9) and
    /// (9,4) return the same entry.
    /// </summary>
    public bool FindUmaren(int a, int b, out KumiEntry entry)
    {
        for (int i = 0; i < Umaren.Length; i++)
        {
            var k = Umaren[i].Kumi;
            if (k.Contains(a) && k.Contains(b) && k.Item(0) != k.Item(1))
            { entry = Umaren[i]; return true; }
        }
        entry = default;
        return false;
    }

    public bool IsConfirmed => DataKubun.IsConfirmed;

    public DateTime HappyoAsDateTime => JvRecords.HappyoToDateTime(RaceCode, HappyoTime);
}

/// <summary>ワイドオッズ。</summary>
public sealed class O3Snapshot
{
    public RaceCode RaceCode;
    public OddsDataKubun DataKubun;
    public Mdhm HappyoTime;
    public int TorokuTosu;
    public int ShussoTosu;
    public WideEntry[] Wide = [];
    public HatsubaiFlag WideFlag;
    public long TotalHyosuWide;

    /// <summary>
    /// Uses the same matching rule as FindUmaren but returns WideEntry rows.
    /// </summary>
    public bool FindWide(int a, int b, out WideEntry entry)
    {
        for (int i = 0; i < Wide.Length; i++)
        {
            var k = Wide[i].Kumi;
            if (k.Contains(a) && k.Contains(b) && k.Item(0) != k.Item(1))
            { entry = Wide[i]; return true; }
        }
        entry = default;
        return false;
    }

    public bool IsConfirmed => DataKubun.IsConfirmed;

    public DateTime HappyoAsDateTime => JvRecords.HappyoToDateTime(RaceCode, HappyoTime);
}

/// <summary>馬単オッズ。</summary>
public sealed class O4Snapshot
{
    public RaceCode RaceCode;
    public OddsDataKubun DataKubun;
    public Mdhm HappyoTime;
    public int TorokuTosu;
    public int ShussoTosu;
    public KumiEntry[] Umatan = [];
    public HatsubaiFlag UmatanFlag;
    public long TotalHyosuUmatan;

    /// <summary>
    /// Order matters here: first must equal Item(0) and second Item(1), so (2,7) and (7,2) are
    /// different entries.
    /// </summary>
    public bool FindUmatan(int first, int second, out KumiEntry entry)
    {
        for (int i = 0; i < Umatan.Length; i++)
        {
            var k = Umatan[i].Kumi;
            if (k.Item(0) == first && k.Item(1) == second)
            { entry = Umatan[i]; return true; }
        }
        entry = default;
        return false;
    }

    public bool IsConfirmed => DataKubun.IsConfirmed;

    public DateTime HappyoAsDateTime => JvRecords.HappyoToDateTime(RaceCode, HappyoTime);
}

/// <summary>三連複・三連単オッズ。Ordered が true なら着順どおりの組。</summary>
public sealed class SanrenSnapshot
{
    public RaceCode RaceCode;
    public OddsDataKubun DataKubun;
    public Mdhm HappyoTime;
    public int TorokuTosu;
    public int ShussoTosu;
    public KumiEntry[] Kumis = [];
    public HatsubaiFlag Flag;
    public long TotalHyosu;
    /// <summary>
    /// Controls whether Find(int,int,int) sorts its arguments; lookups only succeed if this agrees
    /// with how the codes in Kumis are ordered.
    /// </summary>
    public bool Ordered;
    // 組合せコード → エントリの遅延インデックス。初回アクセス時にまとめて作る。
    private Dictionary<string, KumiEntry>? _index;

    /// <summary>
    /// Built once from Kumis and then cached, so later replacement of Kumis is not seen; on
    /// duplicate codes the later entry overwrites the earlier one.
    /// </summary>
    private Dictionary<string, KumiEntry> Index
    {
        get
        {
            if (_index == null)
            {
                _index = new Dictionary<string, KumiEntry>(Kumis.Length);
                foreach (var e in Kumis) _index[e.Kumi.Code] = e;
            }
            return _index;
        }
    }

    public bool Find(Kumi kumi, out KumiEntry entry)
    {
        entry = default;
        // An empty Kumi returns false through the short-circuit without building the index.
        return kumi.HasValue && Index.TryGetValue(kumi.Code, out entry);
    }

    /// <summary>馬番 3 つで探す。Ordered でなければ昇順に正規化してから引く。</summary>
    public bool Find(int a, int b, int c, out KumiEntry entry)
    {
        entry = default;
        // Zero or negative numbers and repeated horses are rejected before any key is built.
        if (a <= 0 || b <= 0 || c <= 0) return false;
        if (a == b || b == c || a == c) return false;
        // Three compare-and-swap steps sort ascending; for example 7,2,5 becomes 2,7,5, then
        // 2,5,7, and the last check leaves it unchanged.
        if (!Ordered)
        {
            if (a > b) { (a, b) = (b, a); }
            if (b > c) { (b, c) = (c, b); }
            if (a > b) { (a, b) = (b, a); }
        }
        // Each number is zero-padded to two digits, so 2,5,7 becomes "020507"; only entries whose
        // Kumi.Code has this layout can match.
        return Index.TryGetValue($"{a:D2}{b:D2}{c:D2}", out entry);
    }

    public bool IsConfirmed => DataKubun.IsConfirmed;

    public DateTime HappyoAsDateTime => JvRecords.HappyoToDateTime(RaceCode, HappyoTime);
}
