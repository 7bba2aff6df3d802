/*
 * Builds pedigree tables, sire-line lookups, mare racing records and inbreeding lists from the
 * horse, race-entry, breeding and sire-line repositories. A race horse's pedigree starts from the
 * ancestor codes and names stored on its Uma row and fills deeper generations by following father
 * and mother codes in the breeding master. A breeding horse's pedigree follows those codes from
 * the root row. Sire nodes get a Keito by walking father codes up to a row of the Keito list, and
 * mare nodes get a record string. Color settings are read once into _colors and replaced on save,
 * which raises KeitoColorsChanged.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;
using Hanshoku = JvMlKeiba.Domain.Entities.Hanshoku;
using Keito = JvMlKeiba.Domain.Entities.Keito;

namespace JvMlKeiba.Services;

public sealed class KettoService
{
    /// <summary>血統表の世代数。</summary>
    public const int TableGenerations = 5;
    /// <summary>父系をたどる最大の深さ。</summary>
    private const int MaxSireLineDepth = 60;

    private readonly UmaRepository _umaRepository;
    private readonly RaceUmaRepository _raceUmaRepository;
    private readonly HanshokuRepository _hanshokuRepository;
    private readonly KeitoRepository _keitoRepository;
    private readonly KeitoColorRepository _colorRepository;
    /// <summary>
    /// Null until the first GetKeitoColors call; SaveKeitoColors overwrites it.
    /// </summary>
    private KeitoColors _colors;

    /// <summary>血統カラーが変わったとき。</summary>
    public event Action KeitoColorsChanged;

    public KettoService(
        UmaRepository umaRepository,
        RaceUmaRepository raceUmaRepository,
        HanshokuRepository hanshokuRepository,
        KeitoRepository keitoRepository,
        KeitoColorRepository colorRepository)
    {
        _umaRepository = umaRepository;
        _raceUmaRepository = raceUmaRepository;
        _hanshokuRepository = hanshokuRepository;
        _keitoRepository = keitoRepository;
        _colorRepository = colorRepository;
    }

    /// <summary>血統リスト（全件）。</summary>
    public List<Keito> GetKeitoList()
    {
        return _keitoRepository.FindAll();
    }

    /// <summary>父系のカラー設定。初回はマスタ DB に台帳の初期値を据える。</summary>
    public KeitoColors GetKeitoColors()
    {
        if (_colors != null) return _colors;
        // Runs only on the first call per service instance, so seeding happens before the first
        // Find and never again while the cache is set.
        _colorRepository.EnsureSeed();
        return _colors = _colorRepository.Find();
    }

    /// <summary>カラー設定を保存して、変更を通知する。</summary>
    public void SaveKeitoColors(KeitoColors colors)
    {
        // The saved map goes from KeitoId to name; grouping keeps the first row's name when ids
        // repeat, so ToDictionary does not throw on duplicates.
        _colorRepository.Save(
            colors,
            GetKeitoList().GroupBy(k => k.KeitoId).ToDictionary(g => g.Key, g => g.First().Name));
        // The cache is updated before the event fires, so handlers calling GetKeitoColors see the
        // new settings.
        _colors = colors;
        KeitoColorsChanged?.Invoke();
    }

    /// <summary>父系をたどって血統を引く（無ければ null）。</summary>
    /// <param name="sireHanshokuNum">起点の父の繁殖登録番号。</param>
    public Keito FindKeito(string sireHanshokuNum)
    {
        // Each call builds a fresh finder and reloads the whole Keito list; for many lookups,
        // create one finder with CreateKeitoFinder and reuse it.
        return CreateKeitoFinder().Find(sireHanshokuNum);
    }

    /// <summary>繁殖馬プロファイル（本馬・両親・血統）。</summary>
    public HanshokuProfile BuildHanshokuProfile(string hanshokuNum)
    {
        // Parents are looked up only when the row exists and its code is non-empty. The Keito walk
        // starts at this horse itself, so a stallion that has its own Keito row maps to that row.
        Hanshoku hanshoku = _hanshokuRepository.FindByHanshokuNum(hanshokuNum);
        return new HanshokuProfile
        {
            Hanshoku = hanshoku,
            Father = (hanshoku == null || hanshoku.FCode == "") ? null : _hanshokuRepository.FindByHanshokuNum(hanshoku.FCode),
            Mother = (hanshoku == null || hanshoku.MCode == "") ? null : _hanshokuRepository.FindByHanshokuNum(hanshoku.MCode),
            Keito = FindKeito(hanshokuNum)
        };
    }

    /// <summary>繁殖登録番号から母馬戦績を作る（番号が空なら null）。</summary>
    public MareRecord BuildMareRecord(string hanshokuNum)
    {
        if (string.IsNullOrEmpty(hanshokuNum)) return null;
        return BuildMareRecord(_hanshokuRepository.FindByHanshokuNum(hanshokuNum));
    }

    /// <summary>母馬（繁殖マスタの行）から戦績を作る。</summary>
    private MareRecord BuildMareRecord(Hanshoku mare)
    {
        if (mare == null) return null;
        var record = new MareRecord();
        // Without a race-horse code there are no race counts; the record keeps only a sanchi name
        // that IsForeignSanchi accepts, and Known stays unset.
        if (mare.UmaCode == "")
        {
            if (MareRecord.IsForeignSanchi(mare.SanchiName))
            {
                record.ImportSanchi = mare.SanchiName;
            }
            return record;
        }
        List<RaceUma> others = null;
        // Entries are loaded on the first call and kept in others through ??=. Only entries that
        // are not at JRA courses and not scratched are kept.
        List<RaceUma> Others() => others ??= _raceUmaRepository.FindByUmaCode(mare.UmaCode)
            .Where(e => !e.RaceCode.Place.IsJra && !e.IsScratched)
            .ToList();
        // Wins among the kept entries that are also not local, so neither JRA nor local races.
        int YouchiWins() => Others().Count(e => !e.RaceCode.Place.IsChihou && e.Chakujun.IsWin);
        Uma uma = _umaRepository.FindByUmaCode(mare.UmaCode);
        // A horse with zero total races but prize money, or one that BeforeChakudosu flags, gets
        // the bare record without counts.
        if (uma != null && uma.ChakuSougou.TotalRaces == 0
            && (uma.Honshoukin.ToI > 0 || MareRecord.BeforeChakudosu(mare.UmaCode)))
        {
            return record;
        }
        if (uma != null)
        {
            record.Known = true;
            record.JraRaces = uma.ChakuJra.TotalRaces;
            record.JraWins = uma.ChakuJra.Chaku1;
            // Example: 20 total races with 5 wins and 8 JRA races with 2 wins give 12 other races
            // and 3 other wins. With 1 such win among the entries, overseas is 1 and local is 2.
            // With 5, overseas is capped at 3 and local is 0.
            record.OtherRaces = uma.ChakuSougou.TotalRaces - record.JraRaces;
            int otherWins = uma.ChakuSougou.Chaku1 - record.JraWins;
            record.KaigaiWins = otherWins > 0 ? Math.Min(YouchiWins(), otherWins) : 0;
            record.ChihouWins = Math.Max(0, otherWins - record.KaigaiWins);
        }
        else if (Others().Count > 0)
        {
            record.Known = true;
            record.OtherRaces = others.Count;
            record.KaigaiWins = YouchiWins();
            record.ChihouWins = others.Count(e => e.RaceCode.Place.IsChihou && e.Chakujun.IsWin);
        }
        return record;
    }

    /// <summary>繁殖登録番号から血統名を引く軸のファインダ（母馬戦績を引かず、血統名だけ）。</summary>
    public KeitoFinder CreateKeitoFinder()
    {
        return new KeitoFinder(this);
    }

    /// <summary>競走馬コードからインブリードを引く（足りない祖先は繁殖マスタで補う）。</summary>
    /// <returns>競走馬がいなければ null。</returns>
    public List<Inbreed> BuildInbreeds(string umaCode)
    {
        Uma uma = _umaRepository.FindByUmaCode(umaCode);
        if (uma == null) return null;
        return FindInbreeds(FillAncestors(uma, TableGenerations, _hanshokuRepository.FindByHanshokuNum));
    }

    private static List<Inbreed> FindInbreeds(KettoNode[] nodes)
    {
        // 4代目以降がすべて空なら調べない。
        return nodes.Skip(KettoTable.FirstOf(TableGenerations - 1)).All(n => n.HanshokuNum == "")
            ? null
            : Inbreed.Find(nodes, TableGenerations);
    }

    /// <summary>競走馬からインブリードを引くファインダ（繁殖マスタをキャッシュする）。</summary>
    public InbreedFinder CreateInbreedFinder()
    {
        return new InbreedFinder(this);
    }

    /// <summary>競走馬コードから血統表を組む。牝馬には戦績を付ける。</summary>
    public KettoTable BuildKettoTable(string umaCode, int generations = TableGenerations, bool withMareRecords = true)
    {
        Uma uma = _umaRepository.FindByUmaCode(umaCode);
        if (uma == null) return null;
        KettoNode[] nodes = FillAncestors(uma, generations, _hanshokuRepository.FindByHanshokuNum);
        KeitoFinder finder = CreateKeitoFinder();
        foreach (KettoNode node in nodes)
        {
            // Even positions are sires and get a Keito from the shared finder. Dams get a record
            // string, with "" when BuildMareRecord returns null.
            if (node.IsSire)
            {
                node.Keito = finder.Find(node.HanshokuNum);
            }
            else if (withMareRecords)
            {
                node.MareRecord = BuildMareRecord(node.HanshokuNum)?.ToS() ?? "";
            }
        }
        return new KettoTable { Uma = uma, Generations = generations, Nodes = nodes };
    }

    /// <summary>繁殖登録番号に紐づく競走馬コード。</summary>
    /// <returns>競走馬コード。競走馬マスタに無ければ null。</returns>
    public string FindRacedUmaCode(string hanshokuNum)
    {
        string umaCode = _hanshokuRepository.FindByHanshokuNum(hanshokuNum)?.UmaCode;
        // A code is returned only when the breeding row has a non-empty UmaCode and that code
        // exists in the Uma master.
        if (string.IsNullOrEmpty(umaCode) || _umaRepository.FindByUmaCode(umaCode) == null) return null;
        return umaCode;
    }

    /// <summary>繁殖登録番号から血統表を組む（祖先は繁殖マスタで辿る）。</summary>
    public KettoTable BuildKettoTableOfHanshoku(string hanshokuNum, int generations = TableGenerations, bool withMareRecords = true)
    {
        Hanshoku root = _hanshokuRepository.FindByHanshokuNum(hanshokuNum);
        if (root == null) return null;
        KettoNode[] nodes = FillAncestors(root, generations, _hanshokuRepository.FindByHanshokuNum);
        KeitoFinder finder = CreateKeitoFinder();
        foreach (KettoNode node in nodes)
        {
            if (node.IsSire)
            {
                node.Keito = finder.Find(node.HanshokuNum);
            }
            else if (withMareRecords)
            {
                node.MareRecord = BuildMareRecord(node.HanshokuNum)?.ToS() ?? "";
            }
        }
        return new KettoTable { Root = root, Generations = generations, Nodes = nodes };
    }

    /// <summary>繁殖馬を起点に、繁殖マスタの父・母をたどって祖先を埋める。</summary>
    private static KettoNode[] FillAncestors(Hanshoku root, int generations, Func<string, Hanshoku> hanshoku)
    {
        // Generation g occupies 2^g slots from FirstOf(g), and slot p's parent is slot p/2 of
        // generation g-1. Example: generation 2, position 3 has parent position 1 of generation 1,
        // which is the dam; 3 is odd, so the node is the dam's dam.
        var nodes = new KettoNode[KettoTable.CountOf(generations)];
        for (int generation = 1; generation <= generations; generation++)
        {
            int first = KettoTable.FirstOf(generation);
            int count = 1 << generation;
            for (int position = 0; position < count; position++)
            {
                var node = new KettoNode { IsSire = (position % 2) == 0 };
                Hanshoku mare = null;
                if (generation == 1)
                {
                    // Both generation-1 nodes read the root's father and mother codes.
                    mare = root;
                }
                else
                {
                    KettoNode parent = nodes[KettoTable.FirstOf(generation - 1) + position / 2];
                    if (parent != null && parent.HanshokuNum != "")
                    {
                        mare = hanshoku(parent.HanshokuNum);
                    }
                }
                // Here mare is the parent horse, whichever sex, whose FCode or MCode is read. A
                // missing parent row or an empty parent code yields "".
                node.HanshokuNum = (node.IsSire ? mare?.FCode : mare?.MCode) ?? "";
                // The name needs a second lookup on the node's own code; an unknown code keeps the
                // number but leaves the name "".
                node.Name = node.HanshokuNum == "" ? "" : hanshoku(node.HanshokuNum)?.Name ?? "";
                nodes[first + position] = node;
            }
        }
        return nodes;
    }

    /// <summary>競走馬の血統コード・血統名から祖先を埋め、足りない世代は繁殖マスタの父・母で補う。</summary>
    private static KettoNode[] FillAncestors(Uma uma, int generations, Func<string, Hanshoku> hanshoku)
    {
        var nodes = new KettoNode[KettoTable.CountOf(generations)];
        for (int generation = 1; generation <= generations; generation++)
        {
            int first = KettoTable.FirstOf(generation);
            int count = 1 << generation;
            for (int position = 0; position < count; position++)
            {
                var node = new KettoNode { IsSire = (position % 2) == 0 };
                int index = first + position;
                // Indices covered by the Uma row's stored codes are copied as they are. Indices
                // beyond them are derived from the parent, which the earlier generation's loop has
                // already set.
                if (index < uma.KettoCodes.Length)
                {
                    node.HanshokuNum = uma.KettoCodes[index];
                    node.Name = uma.KettoNames[index];
                }
                else
                {
                    KettoNode parent = nodes[KettoTable.FirstOf(generation - 1) + position / 2];
                    Hanshoku mare = parent.HanshokuNum == "" ? null : hanshoku(parent.HanshokuNum);
                    node.HanshokuNum = (node.IsSire ? mare?.FCode : mare?.MCode) ?? "";
                    node.Name = node.HanshokuNum == "" ? "" : hanshoku(node.HanshokuNum)?.Name ?? "";
                }
                nodes[index] = node;
            }
        }
        return nodes;
    }

    /// <summary>父系をたどって血統を引くファインダ（引いた結果を覚えておく）。</summary>
    public sealed class KeitoFinder
    {
        /// <summary>父系の繁殖登録番号 → 血統リストの行。</summary>
        private readonly Dictionary<string, Keito> _bySire;
        /// <summary>KeitoId → 行（上位系統の参照先）。</summary>
        private readonly Dictionary<string, Keito> _byId = new(StringComparer.Ordinal);
        /// <summary>一度引いた父系の結果（祖先が重なる場合の高速化）。</summary>
        private readonly Dictionary<string, Keito> _found = new(StringComparer.Ordinal);
        private readonly KettoService _service;

        internal KeitoFinder(KettoService service)
        {
            _service = service;
            // For a repeated HanshokuNum the last row wins in _bySire; for a repeated KeitoId the
            // first row stays in _byId.
            _bySire = new Dictionary<string, Keito>(StringComparer.Ordinal);
            foreach (Keito keito in service.GetKeitoList())
            {
                _bySire[keito.HanshokuNum] = keito;
                _byId.TryAdd(keito.KeitoId, keito);
            }
        }

        /// <summary>その系統の大系統の血統（無ければ null）。</summary>
        public Keito FindMajor(Keito keito) => KeitoGrade.Major(keito, ById);

        /// <summary>その系統の中系統の血統（無ければ null）。</summary>
        public Keito FindMiddle(Keito keito) => KeitoGrade.Middle(keito, ById);

        private Keito ById(string keitoId) => _byId.GetValueOrDefault(keitoId);

        /// <summary>父系をたどって血統を引く。</summary>
        /// <param name="sireHanshokuNum">起点の父の繁殖登録番号。</param>
        public Keito Find(string sireHanshokuNum)
        {
            // With an empty Keito list, null is returned without walking any line.
            if (string.IsNullOrEmpty(sireHanshokuNum) || _bySire.Count == 0) return null;
            var trail = new List<string>();
            Keito keitoKakutei = null;
            string sire = sireHanshokuNum;
            // The walk stops at a cached result, at a sire with a Keito row, at an empty father
            // code, or after MaxSireLineDepth steps. A failed TryGetValue leaves keitoKakutei
            // null, so ending without a match returns null.
            for (int i = 0; i < MaxSireLineDepth && !string.IsNullOrEmpty(sire); i++)
            {
                if (_found.TryGetValue(sire, out keitoKakutei)) break;
                trail.Add(sire);
                if (_bySire.TryGetValue(sire, out keitoKakutei)) break;
                sire = _service._hanshokuRepository.FindByHanshokuNum(sire)?.FCode;
            }
            // Every number visited is mapped to the result, null included, so later Finds end at
            // once. Example: A to B to C, where C has a row, maps A, B and C to C's row. A cache
            // hit at B after A maps only A.
            foreach (string hanshokuNum in trail)
            {
                _found[hanshokuNum] = keitoKakutei;
            }
            return keitoKakutei;
        }
    }

    /// <summary>インブリードを引くファインダ。</summary>
    public sealed class InbreedFinder
    {
        /// <summary>繁殖マスタのキャッシュ上限（超えたら捨てる）。</summary>
        private const int MaxCache = 200_000;

        private readonly Dictionary<string, Hanshoku> _hanshoku = new(StringComparer.Ordinal);
        private readonly KettoService _service;

        internal InbreedFinder(KettoService service)
        {
            _service = service;
        }

        /// <summary>競走馬からインブリードを引く。</summary>
        /// <returns>競走馬がいなければ null。</returns>
        public List<Inbreed> Find(Uma uma)
        {
            if (uma == null) return null;
            // The cached lookup is passed in, so ancestors shared across horses are read from
            // memory.
            return FindInbreeds(FillAncestors(uma, TableGenerations, Hanshoku));
        }

        /// <summary>繁殖マスタをキャッシュ経由で引く。</summary>
        private Hanshoku Hanshoku(string hanshokuNum)
        {
            // Null results are cached too, so a missing number is not queried again.
            if (_hanshoku.TryGetValue(hanshokuNum, out Hanshoku done)) return done;
            // At the limit the whole cache is cleared before the new entry is added.
            if (_hanshoku.Count >= MaxCache) _hanshoku.Clear();
            return _hanshoku[hanshokuNum] = _service._hanshokuRepository.FindByHanshokuNum(hanshokuNum);
        }
    }
}
