/*
 * Checks how a 16-digit race code splits into date, kaiji, nichiji and race number, and how a
 * bet-combination code splits into horse numbers depending on its length.
 */
using JvMlKeiba.Domain;

namespace JvMlKeiba.Tests;

/// <summary>JV-Data の競走コードと組番の読み方。</summary>
public class DomainCodeTests
{
    [Fact]
    public void RaceCode_ReadsDatePlaceKaijiNichijiAndRace()
    {
        var code = new RaceCode("2026120506030211");
        Assert.True(code.HasValue);
        Assert.Equal("20261205", code.RaceDate);
        Assert.Equal(3, code.Kaiji);
        Assert.Equal(2, code.Nichiji);
        Assert.Equal(11, code.RaceNumber);
        // The fields above come back together as the meeting text, here 3回中山2日目 for place code 06.
        Assert.Equal("3回中山2日目", code.ToKaisai());
        // An 8-digit date alone is not a race code.
        Assert.False(new RaceCode("20261205").HasValue);
    }

    /// <summary>
    /// A 2-character code splits into single digits, 4 and 6 characters into two-digit pairs, and
    /// any other length gives empty text.
    /// </summary>
    [Theory]
    [InlineData("27", "2-7")]
    [InlineData("0210", "2-10")]
    [InlineData("010210", "1-2-10")]
    [InlineData("123", "")]
    public void Kumi_SplitsByCodeLength(string code, string text)
        => Assert.Equal(text, new Kumi(code).ToS());
}
