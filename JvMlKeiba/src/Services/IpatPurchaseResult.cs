/*
 * Result holders for automatic IPAT voting and for deposits or withdrawals, each carrying success,
 * a message and the tail of a log.
 */
using System.Text.Json;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>IPAT への自動投票の結果。</summary>
public sealed class IpatPurchaseResult
{
    public bool Ok;
    /// <summary>
    /// Each bet paired with its amount.
    /// </summary>
    public List<(Baken Baken, int Amount)> Purchased = new List<(Baken Baken, int Amount)>();
    public string Message = "";
    public string LogTail = "";
    public string VoteFile = "";
}

/// <summary>IPAT の入出金の結果。</summary>
public sealed class IpatDepositResult
{
    public bool Ok;
    public string Message = "";
    public string LogTail = "";
}
