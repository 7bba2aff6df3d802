/*
 * One meeting day that the week navigation can select, with its race count, main race, and a
 * winner's name and code.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Dto;

/// <summary>週ナビで日を選ぶ先</summary>
public sealed class KaisaiDay
{
    public Place Place;
    /// <summary>回次</summary>
    public int Kaiji;
    /// <summary>開催日</summary>
    public string RaceDate = "";

    /// <summary>
    /// Builds the label from Kaiji, the place text and Nichiji; Kaiji 3 with Nichiji 5 gives "3回",
    /// the place, then "5日目".
    /// </summary>
    public string KaisaiName => $"{Kaiji}回{Place.ToS()}{Nichiji}日目";

    public int Nichiji;

    public string WinnerName = "";
    public string WinnerCode = "";

    /// <summary>その日のレース数</summary>
    public int RaceCount;

    /// <summary>その日のメインレース</summary>
    public Race? MainRace;
}
