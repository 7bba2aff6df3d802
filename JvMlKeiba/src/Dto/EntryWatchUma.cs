using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>
/// 着目度カードに出す 1 頭ぶんの情報。`Entry` は今走の出走馬、`Prev` / `PrevRace` はひとつ前に走った同じ
/// 馬とそのレース（無ければ null）。`AbilityChange` は両者の能力差レベルの差（c − p、前に走っていなければ null）、
/// `Hits` は光った着目ポイントだけ、`Flop` はこの馬の凡走リスク、`FlopFactors` はそれを立てたポイント。
/// </summary>
public sealed record EntryWatchUma(
    RaceUma Entry,
    RaceUma? Prev,
    Race? PrevRace,
    double? AbilityChange,
    IReadOnlyList<EntryWatchHit> Hits,
    FlopRisk Flop,
    IReadOnlyList<FlopFactor> FlopFactors);

/// <summary>着目度カードのレース単位。</summary>
public sealed record EntryWatchRace(
    Race Race,
    double? MemberAbility,
    IReadOnlyList<EntryWatchUma> Umas);
