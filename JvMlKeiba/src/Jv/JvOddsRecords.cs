/*
 * Holds one horse's win-odds entry as Umaban, Odds and Ninki properties.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Jv;

/// <summary>単勝オッズの1頭分。</summary>
public struct TanshoEntry
{
    public Umaban Umaban { get; set; }
    public Odds Odds { get; set; }
    public Ninki Ninki { get; set; }
}
