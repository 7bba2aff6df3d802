/*
 * CheckKind is the kind returned by IEntriesColumnLender.TabCheckTargetAt; HanshokuKind has two
 * values.
 */
namespace JvMlKeiba.Domain.Entities;

public enum CheckKind
{
    Uma,
    Kishu,
    Chokyoshi,
}

public enum HanshokuKind
{
    Sire,
    Bms,
}
