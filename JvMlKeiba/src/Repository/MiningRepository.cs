/*
 * Builds one race's mining prediction from two raw fixed-width records looked up by race code: DM
 * for predicted times and TM for scores. If a record is missing, too short, or holds '0' at byte
 * 2, its half of the result keeps its defaults. An entry whose horse number is zero or unparsable
 * is skipped.
 */
using System.Globalization;
using System.Text;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

public sealed class MiningRepository
{
    private readonly JvDataStore _store;

    public MiningRepository(JvDataStore store)
    {
        _store = store;
    }

    public MiningPrediction FindByRaceCode(string raceCode)
    {
        var dm = new MiningPrediction();
        var d1 = _store.Get(RecordKinds.DM, raceCode);
        if (d1 != null && d1.Length >= RecordKinds.DM.Length && d1[2] != (byte)'0')
        {
            dm.TimeKubun = Ascii(d1, 2, 1);
            for (int i = 0; i < 18; i++)
            {
                // Each of the 18 DM entries is 15 bytes, starting at offset 31: horse number (2),
                // time (5), then two 4-digit values scaled by 1/100.
                int o = 31 + i * 15;
                if (Int(d1, o, 2, out int banum) && banum > 0 && Int(d1, o + 2, 5, out int minutes) && minutes > 0)
                {
                    // The digits are read as minutes, seconds and hundredths, so 12345 gives 1*60
                    // + 23 + 0.45 = 83.45.
                    double pred = (minutes / 10000) * 60 + (minutes / 100) % 100 + (minutes % 100) / 100.0;
                    double mae = Int(d1, o + 7, 4, out int mt) ? mt / 100.0 : 0;
                    double ato = Int(d1, o + 11, 4, out int at) ? at / 100.0 : 0;
                    dm.Times[banum] = new MiningTime(banum, pred, mae, ato);
                }
            }
        }
        var d1t = _store.Get(RecordKinds.TM, raceCode);
        if (d1t != null && d1t.Length >= RecordKinds.TM.Length && d1t[2] != (byte)'0')
        {
            dm.ScoreKubun = Ascii(d1t, 2, 1);
            for (int i = 0; i < 18; i++)
            {
                // Each TM entry is 6 bytes, starting at offset 31: horse number (2), then a score
                // (4) scaled by 1/10.
                int o = 31 + i * 6;
                if (Int(d1t, o, 2, out int banum) && banum > 0 && Int(d1t, o + 2, 4, out int score))
                    dm.Scores[banum] = score / 10.0;
            }
        }
        return dm;
    }

    private static string Ascii(byte[] raw, int offset, int length) => Encoding.ASCII.GetString(raw, offset, length);

    private static bool Int(byte[] raw, int offset, int length, out int value) =>
        int.TryParse(Ascii(raw, offset, length).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value);
}
