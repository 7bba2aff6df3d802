using System.Text.Json;

namespace JvMlKeiba.Store;

/// <summary>
/// 取り込みと計算の記録（{dir}/state.json）。
/// データ種別ごとの最後のタイムスタンプ、開催日ごとの取り込み・計算の完了日時、
/// 取り直し（バックフィル）を終えた種別、適用済みの修復。
///
/// 取り込みと計算は別のプロセスでも走るので、読むときはファイルが変わっていれば読み直し、
/// 書くときはファイルの中身と合わせてから書く（集合は和、日時は新しいほう）。
/// </summary>
public sealed class DataState
{
    public const string FileName = "state.json";

    private readonly string _path;
    private DateTime _loadedWrite;
    private Data _d = new();

    private DataState(string path) => _path = path;

    /// <summary>保存先のディレクトリから読む。ファイルが無ければ空</summary>
    public static DataState Load(string dir)
    {
        var s = new DataState(Path.Combine(dir, FileName));
        s.Refresh();
        return s;
    }

    /// <summary>何か取り込んだことがあるか</summary>
    public bool HasAny { get { Refresh(); return _d.Timestamps.Values.Any(t => t != ""); } }

    /// <summary>取り直しを終えたレコード種別</summary>
    public HashSet<string> BackfilledKinds { get { Refresh(); return _d.Backfilled; } }

    /// <summary>適用済みの 1 回きりの修復（足したら <see cref="Save"/>）</summary>
    public HashSet<string> AppliedFixes { get { Refresh(); return _d.Fixes; } }

    /// <summary>データ種別の最後のタイムスタンプ（JV-Link の lastfiletimestamp）。無ければ ""</summary>
    public string LastTimestamp(string dataSpec)
    {
        Refresh();
        return _d.Timestamps.TryGetValue(dataSpec, out var t) ? t : "";
    }

    public void SetLastTimestamp(string dataSpec, string timestamp)
    {
        _d.Timestamps[dataSpec] = timestamp;
        Save();
    }

    public void MarkBackfilled(string kindId)
    {
        _d.Backfilled.Add(kindId);
        Save();
    }

    public DateTime? GetComputedAt(string step, string date)
    {
        Refresh();
        return _d.Computed.TryGetValue(step, out var m) ? At(m, date) : null;
    }

    public DateTime? GetResultsImportedAt(string date) => At(_d.Results, date);
    public DateTime? GetEntriesImportedAt(string date) => At(_d.Entries, date);
    public DateTime? GetHanroImportedAt(string chokyoDate) => At(_d.Hanro, chokyoDate);

    /// <summary>計算ステップの完了を開催日ごとに今の日時で記録する</summary>
    public void RecordComputed(string step, IEnumerable<string> dates)
    {
        if (!_d.Computed.TryGetValue(step, out var m)) _d.Computed[step] = m = new();
        var now = DateTime.Now;
        foreach (var d in dates) m[d] = now;
        Save();
    }

    /// <summary>着順・調教・出走表が届いた日を今の日時で記録する</summary>
    public void RecordImported(IEnumerable<string> resultDates, IEnumerable<string> chokyoDates, IEnumerable<string> entryDates)
    {
        var now = DateTime.Now;
        foreach (var d in resultDates) _d.Results[d] = now;
        foreach (var d in chokyoDates) _d.Hanro[d] = now;
        foreach (var d in entryDates) _d.Entries[d] = now;
        Save();
    }

    public void Save()
    {
        lock (this)
        {
            Merge(ReadFile());
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_d, new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(_path)) File.Replace(tmp, _path, null);
            else File.Move(tmp, _path);
            _loadedWrite = File.GetLastWriteTimeUtc(_path);
        }
    }

    private DateTime? At(Dictionary<string, DateTime>? m, string date)
    {
        Refresh();
        return m != null && m.TryGetValue(date, out var t) ? t : null;
    }

    /// <summary>別のプロセスが書き換えていたら読み直して合わせる</summary>
    private void Refresh()
    {
        lock (this)
        {
            if (!File.Exists(_path) || File.GetLastWriteTimeUtc(_path) == _loadedWrite) return;
            _loadedWrite = File.GetLastWriteTimeUtc(_path);
            Merge(ReadFile());
        }
    }

    private Data? ReadFile()
    {
        if (!File.Exists(_path)) return null;
        return JsonSerializer.Deserialize<Data>(File.ReadAllText(_path));
    }

    private void Merge(Data? other)
    {
        if (other == null) return;
        foreach (var kv in other.Timestamps)
            if (!_d.Timestamps.TryGetValue(kv.Key, out var t) || string.CompareOrdinal(kv.Value, t) > 0)
                _d.Timestamps[kv.Key] = kv.Value;
        _d.Backfilled.UnionWith(other.Backfilled);
        _d.Fixes.UnionWith(other.Fixes);
        MergeTimes(_d.Results, other.Results);
        MergeTimes(_d.Entries, other.Entries);
        MergeTimes(_d.Hanro, other.Hanro);
        foreach (var kv in other.Computed)
        {
            if (!_d.Computed.TryGetValue(kv.Key, out var m)) _d.Computed[kv.Key] = m = new();
            MergeTimes(m, kv.Value);
        }
    }

    private static void MergeTimes(Dictionary<string, DateTime> to, Dictionary<string, DateTime> from)
    {
        foreach (var kv in from)
            if (!to.TryGetValue(kv.Key, out var t) || kv.Value > t) to[kv.Key] = kv.Value;
    }

    /// <summary>state.json の中身</summary>
    private sealed class Data
    {
        public Dictionary<string, string> Timestamps { get; set; } = new();
        public HashSet<string> Backfilled { get; set; } = new();
        public HashSet<string> Fixes { get; set; } = new();
        public Dictionary<string, DateTime> Results { get; set; } = new();
        public Dictionary<string, DateTime> Entries { get; set; } = new();
        public Dictionary<string, DateTime> Hanro { get; set; } = new();
        public Dictionary<string, Dictionary<string, DateTime>> Computed { get; set; } = new();
    }
}
