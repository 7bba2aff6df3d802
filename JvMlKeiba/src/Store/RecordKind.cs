/*
 * Describes fixed-length records by their ID, byte length, data spec and key. A key is a list of
 * byte ranges that KeyOf copies out and joins in order. A secondary index builds its key from its
 * own ranges followed by the primary key ranges it lacks, and names a sub-database "kind ID.index
 * name". RecordKinds holds every kind as a static field. It derives groupings by store, data spec
 * and backfill date, and an ID lookup. Static fields are initialized top to bottom, so the lists
 * and the dictionary must stay below every kind they read.
 */
using System.Text;

namespace JvMlKeiba.Store;

/// <summary>レコード内の区切り（Offset は0始まりのバイト位置、Length はバイト数）</summary>
public readonly record struct KeyPart(int Offset, int Length);

/// <summary>
/// レコード種別の定義（種別ID・レコード長・データ種別・名前・主キーの区切りと二次索引）。
/// </summary>
public sealed class RecordKind(string id, int length, string dataSpec, string name, params KeyPart[] key)
{
    /// <summary>
    /// Unique across All, because ById is built from it, and used as the first half of each index's
    /// DbName.
    /// </summary>
    public string Id { get; } = id;

    /// <summary>レコード長（バイト数）</summary>
    public int Length { get; } = length;

    /// <summary>JV-Link のデータ種別</summary>
    public string DataSpec { get; } = dataSpec;

    /// <summary>速報系で届くときのデータ種別（なければ null）</summary>
    public string? RealtimeSpec { get; init; }

    /// <summary>
    /// The display name followed by the ID in parentheses.
    /// </summary>
    public string Label => $"{Name}({Id})";

    /// <summary>日本語での呼び名</summary>
    public string Name { get; } = name;

    /// <summary>主キーを成す区切り（左から順に連結する）</summary>
    public IReadOnlyList<KeyPart> Key { get; } = key;

    /// <summary>索引ファイルの置き場（既定は Jv）</summary>
    public RecordStore Store { get; init; } = RecordStore.Jv;

    /// <summary>速報系のデータ種別（"0B" で始まる）か</summary>
    public bool IsRealtime => DataSpec.StartsWith("0B", StringComparison.Ordinal);

    /// <summary>一括取得を始める日（指定のない種別は null）</summary>
    public DateTime? BackfillFrom { get; init; }

    /// <summary>主キーのバイト数（各区切りの長さの和）</summary>
    public int KeyLength => Key.Sum(part => part.Length);

    /// <summary>二次索引</summary>
    public IReadOnlyList<SecondaryIndex> Indexes => _indexes;
    /// <summary>
    /// Filled only through WithIndex, so an index built directly with the SecondaryIndex
    /// constructor does not appear in Indexes or AllIndexes.
    /// </summary>
    private readonly List<SecondaryIndex> _indexes = [];
    /// <summary>
    /// Returns the same instance so calls chain inside static initializers. The index reads Key at
    /// construction, which the primary constructor has already set.
    /// </summary>
    public RecordKind WithIndex(string name, params KeyPart[] parts)
    {
        _indexes.Add(new SecondaryIndex(this, name, parts));
        return this;
    }

    /// <summary>素レコードから主キーを取り出す（長さの確認は行わない）</summary>
    public byte[] KeyOf(ReadOnlySpan<byte> record)
    {
        // For SE, the key is 26 bytes: record bytes 11 to 26 (the race code) followed by bytes 30
        // to 39. A record shorter than the last range's end makes Slice throw
        // ArgumentOutOfRangeException.
        var key = new byte[KeyLength];
        var dest = 0;
        foreach (var part in Key)
        {
            record.Slice(part.Offset, part.Length).CopyTo(key.AsSpan(dest));
            dest += part.Length;
        }
        return key;
    }

    // キーを ASCII 文字列にする
    public static string KeyText(byte[] key) => Encoding.ASCII.GetString(key);

    public override string ToString() => Id;
}

/// <summary>二次索引。指定した区切りの後ろに、主キーのうち含まれない区切りを足してキーとする</summary>
public sealed class SecondaryIndex
{
    public RecordKind Kind { get; }
    public string Name { get; }
    public IReadOnlyList<KeyPart> Key { get; }

    /// <summary>LightningDB の副DB名（種別ID.索引名）</summary>
    public string DbName => Kind.Id + "." + Name;

    public SecondaryIndex(RecordKind kind, string name, KeyPart[] parts)
    {
        Kind = kind;
        Name = name;
        // KeyPart is a record struct, so Contains compares offset and length by value. For UM
        // ByMCode, (250,10) is followed by UM's (11,10), making 20 bytes. For SE ByUma, both
        // primary parts are already present, so nothing is appended. Appending the missing primary
        // parts gives each record its own index key.
        Key = [.. parts, ..kind.Key.Where(p => !parts.Contains(p))];
    }

    /// <summary>素レコードから索引キーを取り出す</summary>
    public byte[] KeyOf(ReadOnlySpan<byte> record)
    {
        // Same concatenation as RecordKind.KeyOf, but over the index ranges.
        var key = new byte[Key.Sum(part => part.Length)];
        var dest = 0;
        foreach (var part in Key)
        {
            record.Slice(part.Offset, part.Length).CopyTo(key.AsSpan(dest));
            dest += part.Length;
        }
        return key;
    }

    public override string ToString() => DbName;
}

/// <summary>索引の対象レコード定義</summary>
public static class RecordKinds
{
    /// <summary>データ区分の位置</summary>
    public const int DataKubunOffset = 2;

    /// <summary>データ作成年月日の位置と長さ</summary>
    public const int MakeDateOffset = 3, MakeDateLength = 8;

    // 蓄積系のデータ種別
    public const string SpecRace = "RACE", SpecToku = "TOKU", SpecDiff = "DIFN", SpecSlop = "SLOP", SpecWood = "WOOD",
        SpecBlod = "BLOD", SpecHosn = "HOSN", SpecComm = "COMM", SpecHoyu = "HOYU", SpecMing = "MING";
    /// <summary>速報系のデータ種別</summary>
    public const string SpecBataiju = "0B11", SpecKaisai = "0B14", SpecOddsAll = "0B30", SpecMiningTime = "0B13", SpecMiningScore = "0B17";

    /// <summary>Jv 索引に置く種別の二次索引すべて</summary>
    public static IEnumerable<SecondaryIndex> AllIndexes => JvKinds.SelectMany(k => k.Indexes);

    /// <summary>種別ID（RA 等）に対応する定義。未知のIDは null</summary>
    public static RecordKind? Find(string id) => id is not null && ById.TryGetValue(id, out var kind) ? kind : null;

    /// <summary>種別が指定したデータ種別で届くか（DIFN では RA・SE も届く）</summary>
    public static bool IsDeliveredBy(RecordKind kind, string dataSpec) =>
        kind.DataSpec == dataSpec || (dataSpec == SpecDiff && AlsoInDiff.Contains(kind));

    /// <summary>指定したデータ種別で届く種別のID</summary>
    public static string[] IdsOf(string dataSpec) => All.Where(k => IsDeliveredBy(k, dataSpec)).Select(k => k.Id).ToArray();

    /// <summary>オッズ（O1〜O6）の種別か</summary>
    public static bool IsOdds(RecordKind kind) => kind == O1 || kind == O2 || kind == O3 || kind == O4 || kind == O5 || kind == O6;

    /// <summary>蓄積系のデータ種別（重複なし）</summary>
    public static IReadOnlyList<string> DataSpecs => Accumulated.Select(k => k.DataSpec).Distinct().ToArray();

    /// <summary>データ種別の日本語名。定義にないものはそのまま返す</summary>
    public static string SpecName(string dataSpec) => dataSpec switch
    {
        SpecRace => "レース",
        SpecDiff => "マスタ・地方のレース",
        SpecBlod => "血統",
        SpecSlop => "坂路調教",
        SpecWood => "ウッド調教",
        SpecHosn => "市場取引価格",
        SpecComm => "コース情報",
        SpecHoyu => "馬名の由来",
        SpecMing => "データマイニング予想",
        SpecToku => "特別登録",
        _ => dataSpec,
    };


    /// <summary>レース識別のキー</summary>
    private static readonly KeyPart RaceCode = new(11, 16);
    /// <summary>
    /// Used both as the second primary key part of SE and as the leading part of its ByUma index.
    /// </summary>
    private static readonly KeyPart SeKettoNum = new(30, 10);
    /// <summary>
    /// HC and WC share this key. Keys group by the first 10-byte range, and within a group they
    /// sort bytewise by date, time and place.
    /// </summary>
    private static readonly KeyPart[] ChokyoKey = [new KeyPart(24, 10), new KeyPart(12, 8), new KeyPart(20, 4), new KeyPart(11, 1)]; // 血統登録番号・年月日・時刻・調教場所区分

    /// <summary>
    /// RA and SE both start their keys with the 16-byte race code. All SE entries of one race
    /// therefore form a contiguous run that a prefix scan on that code returns.
    /// </summary>
    public static readonly RecordKind
        RA = new("RA", 1272, SpecRace, "レース詳細", RaceCode),
        SE = new RecordKind("SE", 555, SpecRace, "馬毎レース情報", RaceCode, SeKettoNum)
            .WithIndex("ByUma", SeKettoNum, RaceCode);

    /// <summary>SE を馬ごとに引く索引</summary>
    public static readonly SecondaryIndex SeByUma = SE.Indexes.Single(i => i.Name == "ByUma");

    /// <summary>
    /// Keyed by race code alone, so each race holds one entry.
    /// </summary>
    public static readonly RecordKind HR = new("HR", 719, SpecRace, "払戻", RaceCode);

    /// <summary>競走馬除外情報（2011年6月1日から一括取得する）</summary>
    public static readonly RecordKind JG = new RecordKind("JG", 80, SpecRace, "競走馬除外情報", RaceCode, new KeyPart(27, 10)) {
        BackfillFrom = new DateTime(2011, 6, 1),
    }.WithIndex("ByUma", new KeyPart(27, 10), RaceCode);

    /// <summary>JG を馬ごとに引く索引</summary>
    public static readonly SecondaryIndex JgByUma = JG.Indexes.Single(i => i.Name == "ByUma");

    // ── マスタ系 ──

    /// <summary>競走馬マスタ（主キーは血統登録番号）</summary>
    public static readonly RecordKind UM = new RecordKind("UM", 1609, SpecDiff, "競走馬マスタ", new KeyPart(11, 10))
        .WithIndex("ByMCode", new KeyPart(250, 10))
        .WithIndex("ByFCode", new KeyPart(204, 10))
        .WithIndex("ByMfCode", new KeyPart(388, 10))
        .WithIndex("ByMmCode", new KeyPart(434, 10))
        .WithIndex("ByBreederCode", new KeyPart(882, 8))
        .WithIndex("ByBanushiCode", new KeyPart(982, 6))
        .WithIndex("ByChokyoshiCode", new KeyPart(849, 5));

    /// <summary>競走馬マスタの二次索引</summary>
    public static readonly SecondaryIndex UmByMCode = UM.Indexes.Single(i => i.Name == "ByMCode"),
        UmByFCode = UM.Indexes.Single(i => i.Name == "ByFCode"),
        UmByMfCode = UM.Indexes.Single(i => i.Name == "ByMfCode"),
        UmByMmCode = UM.Indexes.Single(i => i.Name == "ByMmCode"),
        UmByBreederCode = UM.Indexes.Single(i => i.Name == "ByBreederCode"),
        UmByBanushiCode = UM.Indexes.Single(i => i.Name == "ByBanushiCode"),
        UmByChokyoshiCode = UM.Indexes.Single(i => i.Name == "ByChokyoshiCode");

    /// <summary>
    /// Master kinds, each keyed by one code at offset 11. BN, CH and BR key lengths (6, 5, 8) equal
    /// the lengths of UM's ByBanushiCode, ByChokyoshiCode and ByBreederCode ranges.
    /// </summary>
    public static readonly RecordKind KS = new("KS", 4173, SpecDiff, "騎手マスタ", new KeyPart(11, 5)),
        CH = new("CH", 3862, SpecDiff, "調教師マスタ", new KeyPart(11, 5)),
        BN = new("BN", 477, SpecDiff, "馬主マスタ", new KeyPart(11, 6)),
        BR = new("BR", 545, SpecDiff, "生産者マスタ", new KeyPart(11, 8));

    // ── 調教・血統・その他 ──

    public static readonly RecordKind HC = new("HC", 60, SpecSlop, "坂路調教", ChokyoKey) { Store = RecordStore.Chokyo },
        WC = new("WC", 105, SpecWood, "ウッドチップ調教", ChokyoKey) { Store = RecordStore.Chokyo };
    /// <summary>
    /// Both arrive under the BLOD spec and use an 8-byte key at offset 11.
    /// </summary>
    public static readonly RecordKind HN = new("HN", 245, SpecBlod, "繁殖馬マスタ", new KeyPart(11, 8)),
        BT = new("BT", 6887, SpecBlod, "系統情報", new KeyPart(11, 8));
    /// <summary>
    /// A three-range key totalling 24 bytes.
    /// </summary>
    public static readonly RecordKind HS = new("HS", 200, SpecHosn, "競走馬市場取引価格", new KeyPart(11, 10), new KeyPart(45, 6), new KeyPart(171, 8));
    public static readonly RecordKind HY = new("HY", 123, SpecHoyu, "馬名の意味由来", new KeyPart(11, 10));

    /// <summary>コース情報</summary>
    public static readonly RecordKind CS = new("CS", 6829, SpecComm, "コース情報",
        new KeyPart(11, 2), new KeyPart(13, 4), new KeyPart(17, 2), new KeyPart(19, 8));

    /// <summary>データマイニング予想（速報系でも届く）</summary>
    public static readonly RecordKind DM = new("DM", 303, SpecMing, "タイム型データマイニング予想", RaceCode) { RealtimeSpec = SpecMiningTime },
        TM = new("TM", 141, SpecMing, "対戦型データマイニング予想", RaceCode) { RealtimeSpec = SpecMiningScore };

    /// <summary>速報系レコードの馬番</summary>
    private static readonly KeyPart RealtimeUmaban = new(35, 2);
    /// <summary>速報系</summary>
    public static readonly RecordKind WH = new("WH", 847, SpecBataiju, "馬体重", RaceCode),
        WE = new("WE", 42, SpecKaisai, "天候・馬場状態", [new KeyPart(11, 14), new KeyPart(25, 8), new KeyPart(33, 1)]),
        AV = new("AV", 78, SpecKaisai, "出走取消・競走除外", [RaceCode, RealtimeUmaban]),
        JC = new("JC", 161, SpecKaisai, "騎手変更", [RaceCode, RealtimeUmaban]),
        TC = new("TC", 45, SpecKaisai, "発走時刻変更", [RaceCode]),
        CC = new("CC", 50, SpecKaisai, "コース変更", [RaceCode]);
    /// <summary>
    /// The odds kinds take RA's spec, RACE, so they count as accumulated and are delivered by RACE,
    /// with 0B30 as their realtime spec. RA is declared above, so it is already initialized here.
    /// </summary>
    public static readonly RecordKind O1 = new("O1", 962, RA.DataSpec, "単複枠オッズ", RaceCode) { RealtimeSpec = SpecOddsAll },
        O2 = new("O2", 2042, RA.DataSpec, "馬連オッズ", RaceCode) { RealtimeSpec = SpecOddsAll },
        O3 = new("O3", 2654, RA.DataSpec, "ワイドオッズ", RaceCode) { RealtimeSpec = SpecOddsAll },
        O4 = new("O4", 4031, RA.DataSpec, "馬単オッズ", RaceCode) { RealtimeSpec = SpecOddsAll },
        O5 = new("O5", 12293, RA.DataSpec, "3連複オッズ", RaceCode) { RealtimeSpec = SpecOddsAll },
        O6 = new("O6", 83285, RA.DataSpec, "3連単オッズ", RaceCode) { RealtimeSpec = SpecOddsAll };

    /// <summary>特別登録馬</summary>
    public static readonly RecordKind TK = new("TK", 21657, SpecToku, "特別登録馬", RaceCode);

    /// <summary>
    /// Must stay below every kind field, since a kind declared after it would still be null when
    /// this list is built. Its order fixes the order of IdsOf, Accumulated and DataSpecs. DataSpecs
    /// yields RACE, TOKU, DIFN, BLOD, HOSN, HOYU, COMM, MING, SLOP, WOOD.
    /// </summary>
    public static readonly IReadOnlyList<RecordKind> All =
    [
        RA, SE, HR, JG,
        O1, O2, O3, O4, O5, O6, TK,
        UM, KS, CH, BN, BR, HN, BT, HS, HY, CS, DM, TM,
        HC, WC,
        WH, WE, AV, JC, TC, CC,
    ];

    /// <summary>蓄積系（速報系のデータ種別でないもの）</summary>
    public static readonly IReadOnlyList<RecordKind> Accumulated = All.Where(k => !k.IsRealtime).ToArray();

    /// <summary>一括取得の開始日を持つ種別</summary>
    public static readonly IReadOnlyList<RecordKind> Backfill = All.Where(k => k.BackfillFrom is not null).ToArray();

    /// <summary>Jv 索引に置く種別</summary>
    public static readonly IReadOnlyList<RecordKind> JvKinds = All.Where(k => k.Store == RecordStore.Jv).ToArray();

    /// <summary>調教系の索引に置く種別</summary>
    public static readonly IReadOnlyList<RecordKind> ChokyoKinds = All.Where(k => k.Store == RecordStore.Chokyo).ToArray();

    /// <summary>
    /// A duplicate ID in All makes ToDictionary throw during type initialization. Find returns null
    /// for a null or unknown ID.
    /// </summary>
    private static readonly Dictionary<string, RecordKind> ById = All.ToDictionary(k => k.Id);
    /// <summary>
    /// Read by IsDeliveredBy. IdsOf("DIFN") yields RA, SE, UM, KS, CH, BN, BR, in All order.
    /// </summary>
    private static readonly RecordKind[] AlsoInDiff = [RA, SE]; // DIFN でも届く種別
}
