/*
 * Runs Linter with Rules.All over Build's context after one change at a time. The tests check that
 * each rule reports its severity at the right tier, that findings are sorted, that a failing rule
 * becomes an error, and that a season's identifier comes from its code name or its name. Tier 0
 * stands for a finding about the whole season; tiers are numbered from 1, so Tiers[1] reports as
 * tier 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static RewardTrack.Tests.Build;

namespace RewardTrack.Tests;

public class LintTests
{
    /// <summary>
    /// Each row names a rule, its severity, the tier it must be reported at and the change that
    /// breaks it. Rows for the same rule tell cases apart: bad-dates is only a warning when both
    /// dates are blank, but it is an error when just the end is missing, when the season ends on
    /// its start day, when it overlaps another season, or when a date lacks two-digit month and
    /// day.
    /// </summary>
    public static TheoryData<string, Severity, int, Action<TrackContext>> Breaks => new()
    {
        { "unknown-item", Severity.Error, 2, c => c.Season.Tiers[1].Grants[0].Item = "skin:green" },
        { "unknown-lane", Severity.Error, 2, c => c.Season.Tiers[1].Grants[0].Lane = "vip" },
        { "bad-amount", Severity.Error, 2, c => c.Season.Tiers[1].Grants[0].Amount = 2 },
        { "bad-amount", Severity.Error, 3, c => c.Season.Tiers[2].Grants[0].Amount = 0 },
        { "bad-curve", Severity.Error, 0, c => c.Season.Curve = new XpCurve { Kind = CurveKind.Table, Table = [1000, 1000, 1000] } },
        { "bad-curve", Severity.Error, 0, c => c.Season.Curve = new XpCurve { Kind = CurveKind.EarlyDiscount, FirstPercent = 101 } },
        { "bad-curve", Severity.Error, 2, c => c.Season.Curve = new XpCurve { Kind = CurveKind.Table, Table = [1000, 0, 1000, 1000] } },
        { "bad-dates", Severity.Warning, 0, c => c.Season.Starts = c.Season.Ends = "" },
        { "bad-dates", Severity.Error, 0, c => c.Season.Ends = "" },
        { "bad-dates", Severity.Error, 0, c => c.Season.Ends = "2025-03-03" },
        { "bad-dates", Severity.Error, 0, c => c.Seasons = [c.Season, new SeasonDefinition { Number = 0, Starts = "2025-02-01", Ends = "2025-03-04" }] },
        { "bad-dates", Severity.Error, 0, c => c.Season.Weekly.FirstWeek = "2025-3-3" },
        { "code-name", Severity.Error, 0, c => c.Seasons = [c.Season, new SeasonDefinition { Number = 2, CodeName = "season1" }] },
        { "season-number", Severity.Error, 0, c => c.Season.Number = -1 },
        { "season-number", Severity.Error, 0, c => c.Seasons = [c.Season, new SeasonDefinition { Number = 1, Name = "Again" }] },
        { "paid-on-free", Severity.Error, 3, c => c.Season.Tiers[2].Grants.Add(G("skin:gold")) },
        { "empty-tier", Severity.Warning, 3, c => c.Season.Tiers[2].Grants.Clear() },
        { "empty-tier", Severity.Warning, 1, c => c.Season.Tiers[0].Grants.RemoveAt(0) },
        { "given-twice", Severity.Warning, 4, c => c.Season.Tiers[3].Grants.Add(G("skin:red")) },
        { "already-owned", Severity.Warning, 2, c => c.Season.Tiers[1].Grants.Add(G("skin:stock")) },
        { "currency-run", Severity.Warning, 4, c => c.Season.Tiers[1].Grants[0].Item = c.Season.Tiers[3].Grants[0].Item = "coins:gold" },
        { "xp-jump", Severity.Warning, 3, c => c.Season.Curve = new XpCurve { Kind = CurveKind.Table, Table = [1000, 1000, 1600, 1600] } },
        { "persona-goal", Severity.Warning, 0, c => c.Personas[0].GoalTier = 5 },
        { "finishes-early", Severity.Warning, 0, c => c.Personas[0].SessionsPerWeek = 14 },
        { "kind-warning", Severity.Warning, 3, c => c.Season.Tiers[2].Grants.Add(G("emote:wave")) },
        { "by-hand", Severity.Info, 0, c => c.Catalog.AddByHand([new CatalogItem { Id = "skin:red" }]) },
        { "live-season", Severity.Info, 0, c => c.Today = new DateTime(2025, 3, 30) },
    };

    [Theory]
    [MemberData(nameof(Breaks))]
    public void ASeasonBreakingARuleGivesItsFindingAtItsTier(string rule, Severity severity, int tier, Action<TrackContext> breakIt)
    {
        var context = Context();
        breakIt(context);

        // Contains rather than Equal, since the info findings a sound season gives still come
        // alongside the broken rule's finding.
        Assert.Contains(Linter.Run(context, Rules.All), f => f.Rule == rule && f.Severity == severity && f.Tier == tier);
    }

    [Fact]
    public void ASoundSeasonGivesInfoFindingsOnly()
    {
        var findings = Linter.Run(Context(), Rules.All);

        // Flat tiers of 1000 XP make 4000 XP in all. Steady earns 700 XP from sessions and 700 XP
        // of bonus a week, which is 200 a day, so 4000 / 200 lands on day 20, in week 3. Totals
        // sum the stackable coins as 100 + 100 + 200 = 400 and count the three skins.
        Assert.Equal(["pacing", "totals"], findings.Select(f => f.Rule));
        Assert.Equal("INFO pacing: Steady finish in week 3 (day 20)", findings[0].ToString());
        Assert.Equal("INFO totals: gold 400 · skin 3", findings[1].ToString());
    }

    [Fact]
    public void FindingsComeErrorsFirstThenByTier()
    {
        var context = Context();
        context.Season.Tiers[3].Grants[0].Item = "skin:green";
        context.Season.CodeName = "class";
        context.Season.Tiers[2].Grants.Clear();
        context.Season.Tiers[0].Grants.Add(G("skin:stock"));

        // Errors come before warnings and warnings before infos. Within a severity, lower tiers
        // come first, so code-name at tier 0 leads unknown-item at tier 4.
        Assert.Equal(
        [
            (Severity.Error, "code-name", 0), (Severity.Error, "unknown-item", 4),
            (Severity.Warning, "already-owned", 1), (Severity.Warning, "empty-tier", 3),
            (Severity.Info, "pacing", 0), (Severity.Info, "totals", 0),
        ], Linter.Run(context, Rules.All).Select(f => (f.Severity, f.Rule, f.Tier)));
    }

    [Fact]
    public void ARuleThatThrowsBecomesAnErrorAndKeepsWhatItFound()
    {
        static IEnumerable<Finding> Half(TrackContext c)
        {
            yield return new Finding { Severity = Severity.Warning, Tier = 2 };
            throw new InvalidOperationException("no catalog");
        }

        // Half yields one warning and then throws. Linter keeps the warning and adds an error
        // naming the exception type and message, and that error sorts ahead of the warning.
        var findings = Linter.Run(Context(), [new Rule("half", Half)]);

        // The warning has no message, so its text ends right after the colon.
        Assert.Equal(["ERROR half: the rule failed: InvalidOperationException: no catalog", "WARNING half · tier 2: "],
            findings.Select(f => f.ToString()));
    }

    /// <summary>
    /// A blank code name is derived from the name, "Season 3" becoming "season3", and a given one
    /// is trimmed. An empty result, a keyword or a leading digit is reported as bad.
    /// </summary>
    [Theory]
    [InlineData("", "Season 3", "season3", false)]
    [InlineData(" Deep_2 ", "Season 3", "Deep_2", false)]
    [InlineData("", "· !", "", true)]
    [InlineData("class", "Season 3", "class", true)]
    [InlineData("2nd", "Season 3", "2nd", true)]
    public void ABlankCodeNameComesFromTheNameAndABadOneIsAnError(string codeName, string name, string identifier, bool bad)
    {
        var context = Context();
        context.Season.CodeName = codeName;
        context.Season.Name = name;

        Assert.Equal(identifier, context.Season.Identifier);
        Assert.Equal(bad, Linter.Run(context, Rules.All).Any(f => f.Rule == "code-name"));
    }
}
