/*
 * Identifies a course by its JyoCD, TrackCD and Kyori codes, builds one from a Race, and wraps
 * each code in its value type to render short course text and a fuller line with place and
 * direction.
 */
namespace JvMlKeiba.Domain.Entities;

/// <summary>コースのキー（場・トラック・距離）。</summary>
public readonly record struct CourseKey(string JyoCD, string TrackCD, string Kyori)
{
    public Place Place => new(JyoCD);

    public Track Track => new(TrackCD);

    public Kyori KyoriValue => new Kyori(Kyori);

    public static CourseKey Of(Race race) =>
        new(race.RaceCode.Place.Code, race.Track.Code, race.Kyori.Code);

    /// <summary>トラック種別と距離の表示（例: 芝1600）。</summary>
    public string ToCourse() => $"{Track.TypeShort}{KyoriValue.ToI}";

    /// <summary>場・コース・回り方向の表示。</summary>
    public string ToS() => $"{Place.ToS()} {ToCourse()}（{Track.Direction}{(Track.IsOuter ? "・外回り" : "")}）";
}
