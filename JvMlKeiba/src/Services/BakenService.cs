/*
 * Manages bet rows per race, where one Baken record carries both the amount entered in the table
 * (Amount) and the amount actually bought (PurchasedAmount). BuildRace and BuildSummaryRows load
 * stored bets, settle each one with BakenSettlement.Settle against payout data and the race's
 * cancellation flag, and order them with BakenRaceRow.Ordered. AddKumis, ChangeAmount, Delete and
 * AddPurchased modify rows, save them through BakenRepository, and raise Changed with the race
 * code so views can refresh. Purchased rows are protected: their amount cannot drop below the
 * purchase, and they cannot be deleted.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>投票。
/// 表への記入（未購入）と購入の登録（購入額）を同じ行に重ねる。</summary>
public sealed class BakenService
{
    private readonly BakenRepository _bakenRepository;
    private readonly OddsService _odds;
    private readonly RaceRepository _raceRepository;
    private readonly HaraimodoshiRepository _haraimodoshiRepository;
    private readonly UmaMarkRepository _markRepository;

    public BakenService(BakenRepository bakenRepository, OddsService odds, RaceRepository raceRepository,
        HaraimodoshiRepository haraimodoshiRepository, UmaMarkRepository markRepository)
    {
        _bakenRepository = bakenRepository;
        _odds = odds;
        _raceRepository = raceRepository;
        _haraimodoshiRepository = haraimodoshiRepository;
        _markRepository = markRepository;
    }

    /// <summary>投票が変わったレース。</summary>
    public event Action<RaceCode>? Changed;

    public BakenRaceView BuildRace(RaceCode raceCode)
    {
        var view = new BakenRaceView { Odds = _odds.Build(raceCode) };

        // 印をしているなら馬番に振っておく
        var marks = _markRepository.FindByRaceCode(raceCode);
        // Only horses that have a horse number and a stored mark get an entry, keyed by the horse
        // number as an int.
        foreach (var uma in view.Odds.RaceUmaList)
            if (uma.Umaban.HasValue && marks.TryGetValue(uma.UmaCode, out var mark))
                view.MarkByUmaban[uma.Umaban.ToI] = mark;

        // When no race record is present, the race is treated as not cancelled.
        bool cancelled = view.Race?.DataKubun.IsCancelled ?? false;
        view.Bakens = BakenRaceRow.Ordered(_bakenRepository.FindByRaceCode(raceCode)
            .Select(b => (b, BakenSettlement.Settle(b, view.Odds.Haraimodoshi, cancelled)))).ToList();
        return view;
    }

    /// <summary>表の番号入力。同じ種別の登録済みの組には金額を足し、新しい組は未購入として作る。</summary>
    public void AddKumis(RaceCode raceCode, BetType type, IEnumerable<(string Kumi, int Amount)> kumis)
    {
        string now = Now();
        // Lookup is by combination code within the given bet type only, so the same code under
        // another type becomes a separate row.
        var existing = _bakenRepository.FindByRaceCode(raceCode)
            .Where(b => b.Type.Name == type.Name)
            .ToDictionary(b => b.Code, StringComparer.Ordinal);

        var changed = new Dictionary<string, Baken>(StringComparer.Ordinal);
        // Zero or negative amounts are ignored. A code repeated in the input accumulates:
        // ("1-2",100) twice on a new row yields one row with Amount 200.
        foreach (var (kumi, amount) in kumis.Where(k => k.Amount > 0))
        {
            if (!existing.TryGetValue(kumi, out var baken))
                existing[kumi] = baken = new Baken { RaceCode = raceCode, Type = type, Code = kumi, CreatedAt = now };
            baken.Amount += amount;
            baken.UpdatedAt = now;
            // Keyed by code, so a row that appears several times in the input is saved only once.
            changed[kumi] = baken;
        }
        if (changed.Count == 0) return;   // 登録する組がないなら保存しない
        _bakenRepository.SaveMany(changed.Values);
        Changed?.Invoke(raceCode);
    }

    /// <summary>組の金額を変える。購入した金額より下にはできず、0 以下なら削除する。</summary>
    public void ChangeAmount(Baken baken, int amount)
    {
        // This check runs before the delete branch. With 300 purchased, asking for 200 throws.
        // With nothing purchased, asking for 0 deletes the row.
        if (amount < baken.PurchasedAmount)
            throw new InvalidOperationException(
                $"購入した金額（{baken.PurchasedAmount:#,0}円）より下にはできません");
        if (amount <= 0)
        {
            Delete(baken);
            return;
        }
        baken.Amount = amount;
        baken.UpdatedAt = Now();
        _bakenRepository.Save(baken);
        Changed?.Invoke(baken.RaceCode);
    }

    public void Delete(Baken baken)
    {
        // Any row with a purchase is kept, which keeps purchase totals from disappearing.
        if (baken.PurchasedAmount > 0)
            throw new InvalidOperationException($"購入した組は削除できません");
        _bakenRepository.Delete(baken);
        Changed?.Invoke(baken.RaceCode);
    }

    /// <summary>購入した金額を、いま登録されている組に足す。
    /// 登録されていない組は足さない。</summary>
    public void AddPurchased(RaceCode raceCode, IEnumerable<(Baken Baken, int Amount)> purchased)
    {
        string now = Now();
        // Rows are matched by Id and the increment is applied to the freshly loaded instance, not
        // to the Baken passed in. Repeated calls accumulate: 100 then 100 gives 200, and
        // PurchasedAt takes the latest time.
        var existing = _bakenRepository.FindByRaceCode(raceCode).ToDictionary(b => b.Id, StringComparer.Ordinal);
        var changed = new List<Baken>();
        foreach (var (baken, amount) in purchased)
        {
            if (amount <= 0 || !existing.TryGetValue(baken.Id, out var stored)) continue;
            stored.PurchasedAmount += amount;
            stored.PurchasedAt = now;
            changed.Add(stored);
        }
        if (changed.Count == 0) return;
        _bakenRepository.SaveMany(changed);
        Changed?.Invoke(raceCode);
    }

    /// <summary>
    /// The fixed-width ISO-style text sorts chronologically with ordinal comparison.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    public List<BakenRaceRow> BuildSummaryRows(string from, string to, BetType? type = null, string placeCode = "")
    {
        var rows = new List<BakenRaceRow>();
        // A null type means all types, and an empty placeCode means all places. Bets are grouped
        // by race code, giving one row per race.
        foreach (var group in _bakenRepository.FindByRaceDateRange(from, to)
            .Where(b => (type == null || b.Type.Name == type.Value.Name) && (placeCode == "" || b.RaceCode.Place.Code == placeCode))
            .GroupBy(b => b.RaceCode.Value))
        {
            var raceCode = new RaceCode(group.Key);
            var race = _raceRepository.FindByRaceCode(raceCode);
            // Payouts are loaded once per race and shared by all of that race's bets.
            var hr = _haraimodoshiRepository.FindByRaceCode(raceCode);
            bool cancelled = race?.DataKubun.IsCancelled ?? false;
            rows.Add(new BakenRaceRow
            {
                RaceCode = raceCode,
                Race = race,
                Bakens = BakenRaceRow.Ordered(group.Select(b => (b, BakenSettlement.Settle(b, hr, cancelled)))).ToList()
            });
        }
        // Newest race first, assuming race codes sort by date as ordinal strings.
        return rows.OrderByDescending(r => r.RaceCode.Value, StringComparer.Ordinal).ToList();
    }
}
