/*
 * Derives the major and middle lineage of a lineage from prefixes of its ID, which grows two
 * digits per level. The caller's byId delegate resolves a prefix to a lineage. Both methods return
 * the input lineage when the prefix cannot be resolved.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// 系統 ID（2 桁ずつ伸びる）から大系統・中系統を読む。
/// </summary>
public static class KeitoGrade
{
    private const int FallbackDepth = 4;

    /// <summary>大系統として扱う系統 ID</summary>
    private static readonly HashSet<string> Majors = new(StringComparer.Ordinal) { "0101080301", "0101090101", "010108020101", "01010801", "010109" };

    /// <summary>中系統をもう 1 段深く取る系統 ID</summary>
    private static readonly HashSet<string> SplitDeeper = new(StringComparer.Ordinal) { "01010802010102" };

    /// <summary>大系統。見つからなければ keito 自身。</summary>
    public static Keito? Major(Keito? keito, Func<string, Keito?> byId)
    {
        if (keito == null) return null;
        var name = MajorId(keito.KeitoId);
        return byId(name) ?? keito;
    }
    public static Keito? Middle(Keito? keito, Func<string, Keito?> byId)
    {
        if (keito == null) return null;
        // The middle lineage is the major ID plus two more digits, or plus four when that prefix
        // is in SplitDeeper.
        var len = MajorId(keito.KeitoId).Length + 2;
        if (keito.KeitoId.Length > len && SplitDeeper.Contains(keito.KeitoId[..len])) len += 2;
        // A lineage at or above the middle depth is its own middle lineage.
        if (keito.KeitoId.Length <= len) return keito;
        return byId(keito.KeitoId[..len]) ?? keito;
    }

    /// <summary>大系統の ID。Majors に当たらなければ先頭 8 桁。</summary>
    private static string MajorId(string keitoId)
    {
        // Prefixes are tried from longest to shortest, so the most specific listed major wins.
        for (int len = keitoId.Length; len >= 2; len -= 2)
            if (Majors.Contains(keitoId[..len])) return keitoId[..len];
        // Without a listed major, the first 8 characters are used, or the whole ID if it is 8
        // characters or shorter.
        return keitoId.Length > 8 ? keitoId[..8] : keitoId;
    }
}
