/*
 * Holds one horse's previous finish, strength change, popularity and previous-race signals, for
 * matching watch signals.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// 出走馬ごとのシグナル判定の入力値。
/// </summary>
public sealed class EntryWatchInput
{
    public int PrevChakujun;
    public double? AbilityChange;
    public int? Ninki;
    public IReadOnlyCollection<NextRaceSignal> PrevSignals = Array.Empty<NextRaceSignal>();
}
