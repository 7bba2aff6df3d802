/*
 * Reports stored record counts, with one repository count per kind in RecordKinds.Accumulated
 * order, and whether the RA and SE kinds hold no records.
 */
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>一つの種別の件数</summary>
public sealed record RecordCount(string Id, string Name, string DataSpec, long Count);

public sealed class DataVolumeService
{
    private readonly RecordCountRepository _repository;

    public DataVolumeService(RecordCountRepository repository)
    {
        _repository = repository;
    }

    public List<RecordCount> GetRecordCounts()
        => [.. RecordKinds.Accumulated.Select(k => new RecordCount(k.Id, k.Name, k.DataSpec, _repository.Count(k)))];

    /// <summary>
    /// True only when RA and SE together count zero; other kinds are not checked.
    /// </summary>
    public bool IsEmpty() => _repository.Count(RecordKinds.RA) + _repository.Count(RecordKinds.SE) == 0;
}
