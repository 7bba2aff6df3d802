namespace JvMlKeiba.Services;

/// <summary>バックアップの結果。</summary>
public sealed record BackupResult(int FileCount, long SourceBytes, long ZipBytes);
