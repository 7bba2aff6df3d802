/*
 * Breeder, name origin and sales of a horse. LatestSale takes the last entry in the list, or null
 * when the list is empty.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

public sealed class UmaInfo
{
    public string BreederCode = "";
    public string BreederName = "";
    public string NameOrigin = "";
    public IReadOnlyList<UmaSale> Sales = [];
    public UmaSale? LatestSale => Sales.Count > 0 ? Sales[^1] : null;
}
