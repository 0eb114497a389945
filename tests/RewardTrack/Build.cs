/*
 * Builds fresh fixture data for the tests: a catalog of three kinds and five items, a four-tier
 * season with a free and a paid lane, and one persona. Context puts these together into a
 * TrackContext. Each call makes new objects, so a test may change what it gets without touching
 * other tests.
 */
using System;

namespace RewardTrack.Tests;

/// <summary>The small catalog, season and persona the tests start from.</summary>
static class Build
{
    public static Catalog Catalog() => new Catalog()
        .Add(new KindInfo { Id = "coins", Name = "coins", Stackable = true })
        .Add(new KindInfo { Id = "emote", Name = "emote", FreeForm = true, Warning = "shown in every match" })
        .Add(new KindInfo { Id = "skin", Name = "skin" })
        .Add(new CatalogItem { Id = "coins:gold" })
        .Add(new CatalogItem { Id = "skin:red" })
        .Add(new CatalogItem { Id = "skin:blue" })
        .Add(new CatalogItem { Id = "skin:gold", Paid = true })
        .Add(new CatalogItem { Id = "skin:stock", StartsOwned = true });

    /// <summary>Four flat tiers of 1000 XP from Monday 2025-03-03, a free and a paid lane, 700 XP a week.</summary>
    public static SeasonDefinition Season(int days = 28) => new()
    {
        Number = 1,
        Name = "Season 1",
        Starts = "2025-03-03",
        Ends = Dates.Write(new DateTime(2025, 3, 3).AddDays(days)),
        Lanes = [new Lane(), new Lane { Id = "paid", Name = "Paid", Paid = true }],
        Weekly = new WeeklyBonus { PerWeek = 1, Xp = 700, FirstWeek = "2025-03-03" },
        Tiers =
        [
            Tier(G("coins:gold", amount: 100), G("skin:gold", "paid")),
            Tier(G("skin:red")),
            Tier(G("coins:gold", amount: 100)),
            Tier(G("skin:blue"), G("coins:gold", "paid", 200)),
        ],
    };

    /// <summary>200 XP a day: a 100 XP session daily and the whole weekly bonus.</summary>
    public static Persona Steady() =>
        new() { Name = "Steady", SessionsPerWeek = 7, XpPerSession = 100, ChallengeShare = 1, GoalTier = 4 };

    /// <summary>
    /// Today lies before the season's start. A LintTests row moves it inside the season to make the
    /// live-season finding appear.
    /// </summary>
    public static TrackContext Context()
    {
        var season = Season();
        return new TrackContext
        {
            Season = season,
            Seasons = [season],
            Catalog = Catalog(),
            Personas = [Steady()],
            Today = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        };
    }

    /// <summary>
    /// Lane defaults to the free lane and amount to one, so G("skin:red") is one red skin on the
    /// free lane.
    /// </summary>
    public static Grant G(string item, string lane = "free", int amount = 1) =>
        new() { Item = item, Lane = lane, Amount = amount };

    /// <summary>
    /// Copies the grants into the tier's own list, so a test can add to or clear one tier without
    /// changing another.
    /// </summary>
    static Tier Tier(params Grant[] grants) => new() { Grants = [.. grants] };
}
