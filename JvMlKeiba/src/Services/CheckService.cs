/*
 * Keeps marks in a dictionary keyed by kind and code that is loaded from the repository on first
 * use. Each Save or Delete writes the whole collection back and then raises Changed. When stored
 * data holds several entries for one key, the last one wins.
 */
using System.Globalization;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>チェック欄・絞チェック欄・走行メモ。種別とコードごとに一件を保持する。</summary>
public sealed class CheckService
{
    private readonly CheckMarkRepository _repository;
    private Dictionary<(CheckKind, string), CheckMark>? _marks;

    public CheckService(CheckMarkRepository repository) => _repository = repository;

    /// <summary>
    /// Loaded once and then kept. Later changes to the repository made elsewhere are not picked up.
    /// </summary>
    private Dictionary<(CheckKind, string), CheckMark> Marks => _marks
        ??= _repository.FindAll()
            .GroupBy(m => (m.Kind, m.Code))
            .ToDictionary(g => g.Key, g => g.Last());

    /// <summary>
    /// A null or empty code returns null without touching the dictionary.
    /// </summary>
    public CheckMark? Find(CheckKind kind, string code)
        => string.IsNullOrEmpty(code) ? null : Marks.GetValueOrDefault((kind, code));

    /// <summary>作成日時の新しいものから。</summary>
    public List<CheckMark> GetAll(CheckKind kind)
        => Marks.Values.Where(m => m.Kind == kind).OrderByDescending(m => m.CreatedAt, StringComparer.Ordinal).ToList();

    public void Save(CheckMark mark)
    {
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var stored = Find(mark.Kind, mark.Code);
        // The earlier creation time is kept when the stored mark has a non-empty one. Otherwise
        // the mark counts as created now.
        mark.CreatedAt = stored?.CreatedAt is { Length: > 0 } created ? created : now;
        mark.UpdatedAt = now;
        Marks[(mark.Kind, mark.Code)] = mark;
        _repository.Save(Marks.Values);
        Changed?.Invoke();
    }

    public void Delete(CheckKind kind, string code)
    {
        // Removing a key that is absent does nothing: nothing is saved and no event is raised.
        if (!Marks.Remove((kind, code))) return;
        _repository.Save(Marks.Values);
        Changed?.Invoke();
    }

    /// <summary>チェック・絞チェック・走行メモが変わったとき。</summary>
    public event Action? Changed;
}
