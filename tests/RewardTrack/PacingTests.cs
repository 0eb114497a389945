/*
 * Checks that Pacing.Project turns a season and a persona into per-day cumulative XP and tiers,
 * and that Pacing.Simulate gives a repeatable low, mid and high spread. Each test starts from
 * Build.Season, reshapes its curve, tiers and weekly bonus, and then reads the arrays on the
 * returned run.
 */
using System;
using System.Linq;
using Xunit;

namespace RewardTrack.Tests;

public class PacingTests
{
    [Fact]
    public void ProjectGivesTheXpAndTierOfEachDay()
    {
        var season = Build.Season(7);
        // The table costs add up to 100, 300 and 1000 XP, so day 2's 428 XP sits in tier 2 and day
        // 6's 1000 XP reaches tier 3.
        season.Curve = new XpCurve { Kind = CurveKind.Table, Table = [100, 200, 700] };
        season.Tiers.RemoveAt(3);
        // Half of a 1400 XP week and one 300 XP session a week: 1000 XP over the 7 days, 142.857 a day.
        season.Weekly = new WeeklyBonus { PerWeek = 2, Xp = 700, FirstWeek = "2025-03-03" };
        var persona = new Persona { SessionsPerWeek = 1, XpPerSession = 300, ChallengeShare = 0.5f };

        var run = Pacing.Project(season, persona);

        // Each value is floor(1000 × (d + 1) / 7): day 1 is 285.7, giving 285. Truncating each
        // day's share separately would sum to only 994.
        Assert.Equal([142, 285, 428, 571, 714, 857, 1000], run.XpOnDay);
        Assert.Equal([1, 1, 2, 2, 2, 2, 3], run.TierOnDay);
        // The player joins on day 0, so no week was already open when they joined.
        Assert.Equal((6, 3, 0), (run.FinishDay, run.FinalTier, run.OpenAtJoin));
    }

    [Fact]
    public void AWeekSpreadOverItsDaysAddsBackToTheWholeBonus()
    {
        var season = Build.Season(7);
        season.Curve = new XpCurve { Kind = CurveKind.Flat, PerTier = 400 };
        season.Tiers.RemoveRange(1, 3);
        season.Weekly = new WeeklyBonus { PerWeek = 1, Xp = 400, FirstWeek = "2025-03-03" };

        var run = Pacing.Project(season, new Persona { SessionsPerWeek = 0, ChallengeShare = 1 });

        // With no sessions, day 6 holds only the spread bonus, and it must add back to exactly 400
        // to complete the single 400 XP flat tier.
        Assert.Equal((400L, 6, 1), (run.XpOnDay[6], run.FinishDay, run.FinalTier));
    }

    [Theory]
    [InlineData(true, 10, 2, 11900, 14700)]
    [InlineData(false, 10, 1, 4900, 7700)]
    [InlineData(false, 7, 0, 7000, 9800)]
    public void AWeekOpenAtJoinCountsWholeOnlyWhenItStaysOpen(bool stayOpen, int joinDay, int open, long xpOnDay16, long xpAtEnd)
    {
        // Weeks open on days 0, 7 and 14; the player joins and plays no sessions.
        var season = Build.Season(21);
        // A 4900 XP week is 700 a day. Joining on day 7 without StayOpen gives 7 × 700 + 3 × 700 =
        // 7000 by day 16. Joining on day 10 gives 4 days of the day-7 week plus 3 of the next,
        // 4900.
        season.Weekly = new WeeklyBonus { PerWeek = 1, Xp = 4900, FirstWeek = "2025-03-03", StayOpen = stayOpen };
        var persona = new Persona { SessionsPerWeek = 0, JoinsOnDay = joinDay, ChallengeShare = 1 };

        var run = Pacing.Project(season, persona);

        Assert.Equal(open, run.OpenAtJoin);
        // The player earns nothing before the day they join.
        Assert.Equal(0, run.XpOnDay[joinDay - 1]);
        // With StayOpen, the weeks from days 0 and 7 count whole: 9800, plus 3 days of the day-14
        // week, 2100, makes 11900.
        Assert.Equal(xpOnDay16, run.XpOnDay[16]);
        Assert.Equal(xpAtEnd, run.XpOnDay[20]);
    }

    [Fact]
    public void SimulateRepeatsItselfForOneSeed()
    {
        var season = Build.Season();
        var persona = new Persona { SessionsPerWeek = 2, XpPerSession = 250 };

        var a = Pacing.Simulate(season, persona, seed: 7);
        var b = Pacing.Simulate(season, persona, seed: 7);

        Assert.Equal(a.Low, b.Low);
        Assert.Equal(a.Mid, b.Mid);
        Assert.Equal(a.High, b.High);
        Assert.Equal((a.MidFinishDay, a.Finishing), (b.MidFinishDay, b.Finishing));
        // The bands must nest on every one of the first 28 days, and must truly differ on at least
        // one day.
        Assert.All(Enumerable.Range(0, 28), d => Assert.True(a.Low[d] <= a.Mid[d] && a.Mid[d] <= a.High[d]));
        Assert.Contains(Enumerable.Range(0, 28), d => a.Low[d] < a.Mid[d]);
        Assert.Contains(Enumerable.Range(0, 28), d => a.Mid[d] < a.High[d]);
        Assert.InRange(a.Finishing, 0.01, 0.99);
        // MidFinishDay is the first day the mid band reaches the last tier; IndexOf gives -1 if it
        // never does.
        Assert.Equal(Array.IndexOf(a.Mid, season.TierCount), a.MidFinishDay);
    }
}
