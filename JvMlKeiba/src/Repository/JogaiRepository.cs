/*
 * Reads JG horse-exclusion records from the JvDataStore, either through the by-horse index or by
 * race-code prefix. Each raw fixed-width byte record is decoded with Parse, and records Parse
 * rejects are dropped.
 */
using System.Globalization;
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>競走馬除外情報レコード (JG)。</summary>
public sealed class JogaiRepository
{
    private readonly JvDataStore _store;

    public JogaiRepository(JvDataStore store) { _store = store; }

    public List<Jogai> FindByUmaCode(string umaCode)
    {
        var list = new List<Jogai>();
        foreach (var raw in _store.Scan(RecordKinds.JgByUma, umaCode))
        {
            var e = Parse(raw);
            if (e is not null)
            {
                list.Add(e);
            }
        }

        return list;
    }

    public List<Jogai> FindByRaceCode(RaceCode raceCode)
    {
        var list = new List<Jogai>();
        foreach (var raw in _store.Scan(RecordKinds.JG, raceCode.Value))
        {
            var e = Parse(raw);
            if (e is not null)
            {
                list.Add(e);
            }
        }

        return list;
    }

    public static Jogai? Parse(byte[] raw)
    {
        // Rejects null input, input shorter than 78 bytes, and records with '0' at byte 2. The
        // last field read is the single byte at offset 77, so 78 bytes is the minimum.
        if (raw is null || raw.Length < 78 || raw[2] == (byte)'0')
        {
            return null;
        }

        var jotai = Ascii(raw, 77, 1);
        return new Jogai
        {
            RaceCode = new RaceCode(Ascii(raw, 11, 16)),
            UmaCode = Ascii(raw, 27, 10),
            TohyoJun = int.TryParse(Ascii(raw, 73, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var j) ? j : 0,
            ShussoKubun = Ascii(raw, 76, 1).Trim(),
            JogaiJotaiKubun = jotai is "1" or "2" ? Ascii(raw, 77, 1) : "",
        };
    }

    private static string Ascii(byte[] raw, int offset, int length) => Encoding.ASCII.GetString(raw, offset, length);
}
