namespace JvMlKeiba.Dto;

/// <summary>出走監視のシグナル1件。</summary>
public sealed record EntryWatchHit(Domain.EntryWatchSignal Signal, string Detail);
