/*
 * Holds a save run's date, Sire and Bms counts, and whether the run was cancelled.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Graph;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

public sealed class HanshokuAnalyticsSaveResult
{
    public int DateCount;
    public int SireCount;
    public int BmsCount;
    public bool Cancelled;
}
