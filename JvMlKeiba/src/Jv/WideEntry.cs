/*
 * Holds a Kumi with a low and high Odds pair and a Ninki.
 */
namespace JvMlKeiba.Jv;

public struct WideEntry
{
    public JvMlKeiba.Domain.Kumi Kumi;
    public JvMlKeiba.Domain.Odds OddsLow;
    public JvMlKeiba.Domain.Odds OddsHigh;
    public JvMlKeiba.Domain.Ninki Ninki;
}
