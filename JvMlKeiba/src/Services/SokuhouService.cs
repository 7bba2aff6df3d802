/*
 * Overlays pre-race bulletin data onto a race row and its per-horse rows, changing the objects in
 * place and leaving rows whose data kubun is not before-race untouched. Apply first calls
 * ApplyToRace and then indexes horse rows by horse number, where the first row for each number
 * wins. It then applies weight, scratch, jockey and O1 odds updates in that order. ApplyOdds runs
 * only the O1 step. ApplyExternalOdds fills odds from the optional external repository when no JV
 * odds are present and clears its earlier overlay otherwise; because O1 odds reset IsExternalOdds,
 * JV odds take precedence on later calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>速報から導出した直前情報を、RACE / RA_UMA_RACE 行へ重ねる。</summary>
public sealed class SokuhouService
{
    private readonly SokuhouRepository _sokuhouRepository;
    private readonly KishuRepository _kishuRepository;
    /// <summary>
    /// May be null, in which case ApplyExternalOdds never finds external odds and always clears any
    /// earlier overlay.
    /// </summary>
    private readonly ExternalOddsRepository? _externalOddsRepository;

    public SokuhouService(SokuhouRepository sokuhouRepository, KishuRepository kishuRepository,
        ExternalOddsRepository? externalOddsRepository = null)
    {
        _sokuhouRepository = sokuhouRepository;
        _kishuRepository = kishuRepository;
        _externalOddsRepository = externalOddsRepository;
    }

    /// <summary>RACE 行へ速報の発走時刻変更（JG）／コース変更（CC）／天候馬場状態（WE）を適用する。
    /// 変更前の発走時刻は参照用プロパティ（HassoTimeBefore）へ退避する。</summary>
    public void ApplyToRace(Race race)
    {
        if (race == null) return;
        // Settled data is never overwritten, so every overlay below is skipped for rows that are
        // not before-race.
        if (!race.DataKubun.IsBeforeRace) return; // 蓄積済みの値は変更しない

        PostTimeChange? jg = _sokuhouRepository.FindPostTimeChange(race.RaceCode);
        if (jg is not null && jg.HassoTime.HasValue)
        {
            // The bulletin's own previous time is preferred; otherwise the row's current time is
            // saved before it is overwritten on the next line.
            race.HassoTimeBefore = jg.HassoTimeBefore.HasValue ? jg.HassoTimeBefore : race.HassoTime;
            race.HassoTime = jg.HassoTime;
        }

        CourseChange? cc = _sokuhouRepository.FindCourseChange(race.RaceCode);
        if (cc is not null)
        {
            if (cc.Kyori.HasValue) race.Kyori = cc.Kyori;
            if (cc.Track.HasValue) race.Track = cc.Track;
        }

        // Runs after the post-time change so that the weather cutoff uses the updated post time.
        ApplyWeathers(race, _sokuhouRepository.FindWeathers(race.RaceCode));
    }

    /// <summary>RA_UMA_RACE 行へ速報の馬体重（WH）／出走取消（AF）／騎手変更（KS）／単複オッズ（O1）を適用する。
    /// O1 は馬番ごとにオッズ・人気の両方へ反映する。</summary>
    public void Apply(Race race, IReadOnlyList<RaceUma> raceUmaList)
    {
        // ApplyToRace checks for null and for the data kubun itself, so both checks are repeated
        // here for the horse-level steps.
        ApplyToRace(race); // RACE 行は RA_UMA_RACE 行の有無に関係なく適用する
        if (race == null) return;
        if (!race.DataKubun.IsBeforeRace) return; // 蓄積済みの値は変更しない
        if (raceUmaList.Count == 0) return;

        // Rows without a horse number cannot be matched by any bulletin, and a duplicate horse
        // number keeps only its first row.
        Dictionary<int, RaceUma> byUmaban = raceUmaList
            .Where(e => e.Umaban.HasValue)
            .GroupBy(e => e.Umaban.ToI)
            .ToDictionary(g => g.Key, g => g.First());

        BataijuAnnouncement? bataiju = _sokuhouRepository.FindBataiju(race.RaceCode);
        if (bataiju is not null)
        {
            foreach ((int umaban, Bataiju value) in bataiju.ByUmaban)
            {
                if (!value.HasValue) continue; // 値が無い馬は変更しない
                if (byUmaban.TryGetValue(umaban, out RaceUma? e))
                    e.Bataiju = value;
            }
        }

        foreach (Scratch s in _sokuhouRepository.FindScratches(race.RaceCode))
        {
            if (!s.Umaban.HasValue || !s.Kubun.HasValue) continue;
            if (!byUmaban.TryGetValue(s.Umaban.ToI, out RaceUma? e)) continue;
            if (!e.Chakujun.HasIjo) // 既に異常区分がある馬は変更しない
            {
                // The entry and confirmed codes are kept and only the abnormality code is taken
                // from the scratch.
                e.Chakujun = new Chakujun(e.Chakujun.NyusenCode, e.Chakujun.KakuteiCode, s.Kubun.IjoCode);
            }
        }

        foreach (KishuChange kc in _sokuhouRepository.FindKishuChanges(race.RaceCode))
        {
            if (!kc.Umaban.HasValue) continue;
            if (byUmaban.TryGetValue(kc.Umaban.ToI, out RaceUma? e))
                ApplyKishuChange(e, kc);
        }

        O1Snapshot? o1 = _sokuhouRepository.FindTanpukuOdds(race.RaceCode);
        if (o1 is not null)
        {
            // The odds time is recorded even if no tansho entry matches a horse row.
            race.OddsTimeText = o1.OddsTimeText;
            ApplyTanshoOdds(byUmaban, o1);
        }
    }

    /// <summary>RA_UMA_RACE の単複オッズ・人気だけを速報（O1）から反映する。</summary>
    public void ApplyOdds(Race race, IReadOnlyList<RaceUma> raceUmaList)
    {
        if (race == null) return;
        if (!race.DataKubun.IsBeforeRace) return; // 蓄積済みの値は変更しない
        if (raceUmaList.Count == 0) return;
        O1Snapshot? o1 = _sokuhouRepository.FindTanpukuOdds(race.RaceCode);
        if (o1 is null) return;
        race.OddsTimeText = o1.OddsTimeText;
        Dictionary<int, RaceUma> byUmaban = raceUmaList
            .Where(e => e.Umaban.HasValue)
            .GroupBy(e => e.Umaban.ToI)
            .ToDictionary(g => g.Key, g => g.First());
        ApplyTanshoOdds(byUmaban, o1);
    }

    /// <summary>JV のオッズが無いレース前の RA_UMA_RACE 行へ、外部入力オッズでオッズ・人気を補う。
    /// 外部オッズを反映した行には IsExternalOdds を立て、レース情報へ外部オッズを紐付ける。
    /// 反映できない場合は以前反映した外部オッズを消す。</summary>
    public void ApplyExternalOdds(Race race, IReadOnlyList<RaceUma> raceUmaList)
    {
        if (race == null || raceUmaList.Count == 0) return;
        // Odds flagged as external do not count here, so an earlier external overlay does not
        // block its own refresh.
        bool jvOddsAvailable = raceUmaList.Any(e => e.Odds.HasValue && !e.IsExternalOdds);
        // A lookup happens only for before-race rows that lack JV odds; in every other case
        // external is null and the overlay is cleared.
        ExternalOdds? external = race.DataKubun.IsBeforeRace && !jvOddsAvailable
            ? _externalOddsRepository?.FindByRaceCode(race.RaceCode)
            : null;
        if (external is null)
        {
            ClearExternalOdds(race, raceUmaList);
            return;
        }

        // Entries without odds are dropped, and a duplicate horse number keeps the first entry.
        Dictionary<int, ExternalOddsEntry> entryByUmaban = external.Entries
            .Where(o => o.Odds.HasValue)
            .GroupBy(o => o.Umaban)
            .ToDictionary(g => g.Key, g => g.First());
        foreach (RaceUma e in raceUmaList)
        {
            if (e.Umaban.HasValue && entryByUmaban.TryGetValue(e.Umaban.ToI, out ExternalOddsEntry? entry))
            {
                e.Odds = entry.Odds;
                e.Ninki = entry.Ninki;
                e.IsExternalOdds = true;
            }
            else if (e.IsExternalOdds)
            {
                e.Odds = default;
                e.Ninki = default;
                e.IsExternalOdds = false;
            }
        }
        race.ExternalOdds = external;
    }

    private static void ClearExternalOdds(Race race, IReadOnlyList<RaceUma> raceUmaList)
    {
        if (race is not null)
            race.ExternalOdds = null;
        foreach (RaceUma e in raceUmaList.Where(e => e.IsExternalOdds))
        {
            e.Odds = default;
            e.Ninki = default;
            e.IsExternalOdds = false;
        }
    }

    /// <summary>騎手変更（KS）を RA_UMA_RACE 行へ適用する。従来値は KishuBefore へ退避する。
    /// 騎手名は騎手マスタの略称、取れなければ KS 同梱の騎手名を使う。</summary>
    private void ApplyKishuChange(RaceUma e, KishuChange jc)
    {
        // An empty code or the same jockey leaves every field, KishuBefore included, unchanged.
        if (jc.KishuCode == "" || jc.KishuCode == e.KishuCode) return; // 未記入、または変更前と同一騎手は変更なし
        e.KishuBefore = e.Kishu;
        e.KishuCode = jc.KishuCode;
        // A null abbreviation from the jockey master falls back to the name carried in the KS
        // record.
        e.Kishu = _kishuRepository.FindRyakusho(jc.KishuCode) ?? jc.KishuName;
        e.MinaraiCode = jc.MinaraiCode;
        e.IsToujitsuKishuChanged = true;
        if (jc.Kinryo.HasValue) e.Kinryo = jc.Kinryo;
    }

    /// <summary>WE（天候馬場状態）のうち、発走時刻以前の発表（発表時刻 00000000 を含む）を
    /// 順に RACE 行へ反映する。値が無い項目は変更しない。</summary>
    private static void ApplyWeathers(Race race, IEnumerable<WeatherInfo> weathers)
    {
        // The cutoff is the last four characters of an eight-character race date followed by the
        // post-time code. If the date has any other length, the cutoff is empty, so only
        // announcements coded 00000000 pass the filter below.
        string pivotTime = race.RaceCode.RaceDate.Length == 8
            ? race.RaceCode.RaceDate.Substring(4, 4) + race.HassoTime.Code
            : "";
        foreach (WeatherInfo w in weathers)
        {
            string code = w.HappyoTime.Code; // "00000000" は常に反映する
            // The comparison is ordinal on the strings, so an announcement is skipped when its
            // code sorts after the cutoff. Announcements that pass are applied in sequence order,
            // so the last one wins.
            if (code != "00000000" && string.CompareOrdinal(pivotTime, code) < 0) continue; // 発走時刻より後の発表
            if (w.HasTenko)
                race.Tenko = w.Tenko;
            if (w.HasBaba)
            {
                race.ShibaBaba = w.ShibaBaba;
                race.DirtBaba = w.DirtBaba;
            }
        }
    }

    /// <summary>O1 の単勝オッズと人気を馬番ごとに RA_UMA_RACE 行へ反映する。
    /// 人気が欠ける場合は CompleteNinki で補った値を使う。</summary>
    private static void ApplyTanshoOdds(Dictionary<int, RaceUma> byUmaban, O1Snapshot o1)
    {
        // Popularity is completed once for the whole snapshot before any row is updated.
        Dictionary<int, Ninki> storedNinki = CompleteNinki(o1.Tansho);
        foreach (TanshoEntry t in o1.Tansho)
        {
            if (!byUmaban.TryGetValue(t.Umaban.ToI, out RaceUma? e)) continue;
            if (t.Odds.HasValue)
            {
                e.Odds = t.Odds;
                // Clearing the flag makes ApplyExternalOdds treat this row as having JV odds.
                e.IsExternalOdds = false; // O1 のオッズは外部入力オッズ由来ではない
            }
            // A horse missing from the completed map keeps its existing Ninki.
            if (storedNinki.TryGetValue(t.Umaban.ToI, out Ninki n))
                e.Ninki = n;
        }
    }

    /// <summary>O1 の人気が欠ける馬がいる場合、オッズのある馬をオッズ順に順位付けして人気を補う。
    /// オッズのある馬すべてに人気があれば、O1 の人気をそのまま返す。</summary>
    internal static Dictionary<int, Ninki> CompleteNinki(IReadOnlyList<TanshoEntry> tansho)
    {
        Dictionary<int, Ninki> stored = tansho
            .Where(t => t.Ninki.HasValue)
            .ToDictionary(t => t.Umaban.ToI, t => t.Ninki);
        var observed = tansho.Where(t => t.Odds.HasValue).ToList();
        // If no horse has odds, or every horse with odds already has a stored popularity, O1's own
        // values are returned unchanged.
        if (observed.Count == 0 || observed.All(t => stored.ContainsKey(t.Umaban.ToI))) return stored;
        var orderInput = observed.Select(t => (t.Umaban.ToI, t.Odds.ToF));
        // The full ranking replaces the stored values, so only horses with odds receive a
        // popularity. Each rank is formatted as two digits, so rank 3 becomes "03".
        return Domain.Ninki.RankByOdds(orderInput).ToDictionary(p => p.Key, p => new Domain.Ninki(p.Value.ToString("D2", CultureInfo.InvariantCulture)));
    }
}
