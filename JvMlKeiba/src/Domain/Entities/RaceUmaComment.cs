/*
 * Holds the five free-text comments for one horse in one race. IsEmpty is true only when all five
 * equal "", so a null comment counts as not empty.
 */
namespace JvMlKeiba.Domain.Entities;

public sealed class RaceUmaComment
{
    public RaceCode RaceCode;
    public string UmaCode = "";
    public string StableComment = "";
    public string ResultComment = "";
    public string NextRaceComment = "";
    public string AdditionalComment = "";
    public string PersonalComment = "";

    public bool IsEmpty
        => StableComment == "" && ResultComment == "" && NextRaceComment == ""
           && AdditionalComment == "" && PersonalComment == "";
}
