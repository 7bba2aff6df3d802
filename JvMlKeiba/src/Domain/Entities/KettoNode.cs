/*
 * Plain data holders for breeding horses, sire lines and pedigree tables. Keito encodes the line
 * hierarchy in its id, and KettoTable maps generations to positions in a flat node array.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>繁殖馬。</summary>
public sealed class Hanshoku
{
    public string HanshokuNum = "";
    public string UmaCode = "";
    public Sex Sex;
    public string Name = "";
    public string NameEng = "";
    public string BirthYear = "";
    public string SanchiName = "";
    public string FCode = "", MCode = "";
}

/// <summary>系統。KeitoId は 2 桁ずつ深くなる。</summary>
public sealed class Keito
{
    public string HanshokuNum = "";
    public string KeitoId = "";
    public string Name = "";
    public string Description = "";

    public int Depth => KeitoId.Length / 2;
    public string DisplayName => Name == "" ? "" : Name + "系";

    /// <summary>
    /// Each level adds two characters, so "0103" has Depth 2 and parent "01", and a top-level id
    /// has parent "".
    /// </summary>
    public string ParentId => KeitoId.Length <= 2 ? "" : KeitoId[..^2];

    /// <summary>
    /// This is a prefix test, so a line contains itself and all its descendants; a null argument
    /// gives false.
    /// </summary>
    public bool Contains(Keito other) => other != null && other.KeitoId.StartsWith(KeitoId, StringComparison.Ordinal);
}

/// <summary>血統表の 1 枠。</summary>
public sealed class KettoNode
{
    public bool IsSire;
    public string HanshokuNum = "";
    public Keito? Keito;
    public string Name = "";
    public string MareRecord = "";
}

/// <summary>血統表。</summary>
public sealed class KettoTable
{
    public Uma? Uma;
    public Hanshoku? Root;

    /// <summary>generation 世代目（父母が 1）の先頭の位置。</summary>
    public static int FirstOf(int generation) => (1 << generation) - 2;

    /// <summary>1〜generations 世代目の枠の数。</summary>
    public static int CountOf(int generations) => (1 << (generations + 1)) - 2;

    /// <summary>
    /// Generations are stored one after another. The parents sit at FirstOf(1)=0 with CountOf(1)=2,
    /// generation 2 starts at FirstOf(2)=2, and generation 3 at 6, so generation g+1 starts at
    /// CountOf(g). Five generations need CountOf(5)=62 slots.
    /// </summary>
    public KettoNode[] Nodes = [];
    public int Generations;
}
