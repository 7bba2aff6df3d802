/*
 * Reads and writes the free-text mark and comment for each race, plus the comment templates
 * offered for autocompletion. Marks are normalized with YosouMark.Normalize and comments are
 * trimmed on the way in. The template repository is optional: without it, templates fall back to
 * the built-in defaults and saving them does nothing. ReplaceMark renames a mark on every stored
 * race and then on the templates.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// レースの印とコメント（printmark_spec参照）。
/// いちコードに 1 つの前提で持つ（実装計画_Phase4_自分の予測.md「レース印コメントテーブル」）。
/// </summary>
public sealed class RaceCommentService
{
    private readonly RaceCommentRepository _repository;
    private readonly RaceCommentTemplateRepository? _templateRepository;

    public RaceCommentService(RaceCommentRepository repository, RaceCommentTemplateRepository? templateRepository = null)
    {
        _repository = repository;
        _templateRepository = templateRepository;
    }

    /// <summary>印といっしょに入力補完で出すコメントのひな形。ひな形の保存先がなければ既定のひな形を返す。</summary>
    public List<RaceCommentTemplate> GetTemplates()
        => _templateRepository?.FindAll() ?? YosouMark.DefaultRaceTemplates.ToList();

    /// <summary>
    /// Without a template repository this silently does nothing. Entries whose normalized mark and
    /// trimmed comment are both empty are dropped, and a null comment counts as empty.
    /// </summary>
    public void SaveTemplates(IEnumerable<RaceCommentTemplate> templates)
        => _templateRepository?.Save(templates.Select(t => new RaceCommentTemplate(YosouMark.Normalize(t.Mark), (t.Comment ?? "").Trim())).Where(t => t.Mark != "" || t.Comment != "").ToList());

    /// <summary>まだついていないレースは中身が空（printmark_spec参照）。</summary>
    public RaceComment GetOrEmpty(RaceCode raceCode)
        => _repository.FindByRaceCode(raceCode) ?? new RaceComment { RaceCode = raceCode };

    /// <summary>日付のコードの範囲をまとめて持ってくる（指数設計タブの印の欄）。</summary>
    public Dictionary<string, RaceComment> GetByRaceDate(string raceDate)
        => _repository.FindByRaceCodePrefix(raceDate).ToDictionary(e => e.RaceCode.Value, StringComparer.Ordinal);

    // コメントをつけないときは空欄にして保存する。
    public void Save(RaceCode raceCode, string mark, string comment)
        => _repository.Save([new RaceComment { RaceCode = raceCode, Mark = YosouMark.Normalize(mark), Comment = (comment ?? "").Trim() }]);

    /// <summary>CSV（race_code, mark, comment）からレースの印とコメントを取り込む。中身が空の行は飛ばす。</summary>
    public int ImportKeibaWebCsv(string path)
        => _repository.Save(CsvText.Read(path, null).Select(row => new RaceComment { RaceCode = new RaceCode(row["race_code"]), Mark = row["mark"], Comment = row["comment"] }).Where(e => !e.IsEmpty).ToList());

    /// <summary>レースの印かコメントの件数（タブの説明欄に出す）。</summary>
    public long Count()
        => _repository.Count();

    /// <summary>ある印をまとめて別の印に付け直す。付け直したレースの件数を返す。</summary>
    public int ReplaceMark(string from, string to)
    {
        // Reads with an empty race-code prefix and keeps only records whose mark equals from
        // exactly; from itself is not normalized here.
        var marks = _repository.FindByRaceCodePrefix("").Where(e => e.Mark == from).ToList();
        foreach (var mark in marks)
            mark.Mark = to;
        // The repository is not called when nothing matched, and the count is then 0.
        var count = marks.Count == 0 ? 0 : _repository.Save(marks);
        // コメントのひな形に同じ印があるときは、ひな形の印も付け直す。
        var templates = _templateRepository?.FindAll();
        // Templates are rewritten only when one uses from. Going through SaveTemplates means to is
        // normalized on them and empty rows are dropped again.
        if (templates != null && templates.Any(t => t.Mark == from))
            SaveTemplates(templates.Select(t => t.Mark == from ? new RaceCommentTemplate(to, t.Comment) : t));
        return count;
    }
}
