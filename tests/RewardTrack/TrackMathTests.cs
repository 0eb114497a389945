/*
 * Checks tier costs for each curve kind, cumulative XP to tier lookup, id splitting at the first
 * colon, strict date parsing, Monday week starts and the six-week month grid.
 */
using System;
using Xunit;

namespace RewardTrack.Tests;

public class TrackMathTests
{
    [Theory]
    [InlineData(CurveKind.Flat, 1000, 5, 7, 1000)]
    [InlineData(CurveKind.EarlyDiscount, 1000, 5, 1, 500)]
    [InlineData(CurveKind.EarlyDiscount, 1000, 5, 2, 625)]
    [InlineData(CurveKind.EarlyDiscount, 1000, 5, 5, 1000)]
    [InlineData(CurveKind.EarlyDiscount, 1001, 5, 1, 501)]
    [InlineData(CurveKind.EarlyDiscount, 1000, 1, 1, 1000)]
    [InlineData(CurveKind.Table, 1000, 5, 2, 200)]
    [InlineData(CurveKind.Table, 1000, 5, 3, 1000)]
    public void ATierCostsWhatItsCurveSays(CurveKind kind, int perTier, int rampTiers, int tier, int xp)
    {
        // EarlyDiscount starts at FirstPercent of PerTier and rises evenly to full cost at
        // RampTiers. With 5 ramp tiers the steps are 125, so tier 2 costs 625. Half of 1001 rounds
        // up to 501. Table tiers past the table's end cost PerTier.
        var curve = new XpCurve { Kind = kind, PerTier = perTier, FirstPercent = 50, RampTiers = rampTiers, Table = [100, 200] };

        Assert.Equal(xp, TrackMath.XpOf(curve, tier));
    }

    [Theory]
    [InlineData(99, 0)]
    [InlineData(100, 1)]
    [InlineData(600, 3)]
    [InlineData(5000, 3)]
    public void AnExactTotalCompletesItsTier(long xp, int tier)
    {
        var season = new SeasonDefinition
        {
            Curve = new XpCurve { Kind = CurveKind.Table, Table = [100, 200, 300] },
            Tiers = [new Tier(), new Tier(), new Tier()],
        };

        // The cumulative costs are 100, 300 and 600. Reaching a total exactly completes that tier,
        // and the count stops at the three tiers even for 5000.
        Assert.Equal(tier, TrackMath.TierFor(season, xp));
    }

    [Theory]
    [InlineData("", "", "")]
    [InlineData(":x", "", "x")]
    [InlineData("a:b:c", "a", "b:c")]
    public void AnIdSplitsAtItsFirstColon(string id, string kind, string name)
    {
        // Only the first colon splits the id. A leading colon gives an empty kind, and an empty id
        // gives empty parts.
        Assert.Equal(kind, Ids.KindOf(id));
        Assert.Equal(name, Ids.NameOf(id));
    }

    [Fact]
    public void DatesAreReadInOneFormatAndWeeksStartOnMonday()
    {
        var sunday = new DateTime(2025, 3, 9, 0, 0, 0, DateTimeKind.Utc);
        // Surrounding spaces are trimmed, and the result is marked UTC. Other layouts, unpadded
        // fields and impossible dates read as null.
        Assert.Equal(sunday, Dates.Read(" 2025-03-09 "));
        Assert.Equal(DateTimeKind.Utc, Dates.Read("2025-03-09")!.Value.Kind);
        Assert.Null(Dates.Read("09/03/2025"));
        Assert.Null(Dates.Read("2025-3-9"));
        Assert.Null(Dates.Read("2025-02-30"));
        // Sunday 9 March maps back to Monday 3 March, so a week runs Monday to Sunday.
        Assert.Equal(new DateTime(2025, 3, 3), Dates.MondayOf(sunday));

        // March 2026 has 31 days and starts on a Sunday: six weeks from Monday 23 February hold it all.
        var grid = Dates.MonthGrid(2026, 3);
        // Index 6 is 1 March and index 36 is 31 March, so 42 cells cover the month with the
        // leading days included.
        Assert.Equal(42, grid.Length);
        Assert.Equal(new DateTime(2026, 2, 23), grid[0]);
        Assert.Equal(new DateTime(2026, 3, 1), grid[6]);
        Assert.Equal(new DateTime(2026, 3, 31), grid[36]);
    }
}
