/*
 * Builds a sample season for the reward-track tools and checks it. The setup is a catalog of kinds
 * and items, a season of six tiers with grants on the "free" and "paid" lanes, and two player
 * personas. The linter then runs with every rule, and a pacing simulation runs for the casual
 * persona. Tiers are written as (lane, item, amount) tuples and turned into Grant lists in array
 * order, so the tier index follows the array.
 */
using System;
using System.Collections.Generic;
using RewardTrack;

// A catalog of the game's goods: a currency earned many times, emotes of any name, and a few items.
var catalog = new Catalog()
    .Add(new KindInfo { Id = "coins", Name = "coins", Stackable = true })
    .Add(new KindInfo { Id = "emote", Name = "emote", FreeForm = true, Warning = "emotes show in every match" })
    .Add(new KindInfo { Id = "skin", Name = "skin", Hint = "see the skins shelf" })
    .Add(new CatalogItem { Id = "coins:gold", Name = "Gold" })
    .Add(new CatalogItem { Id = "skin:red", Name = "Red paint" })
    .Add(new CatalogItem { Id = "skin:gold", Name = "Gold paint", Paid = true })
    .Add(new CatalogItem { Id = "skin:stock", Name = "Stock paint", StartsOwned = true });

var season = new SeasonDefinition
{
    Number = 3,
    Name = "Season 3",
    Starts = "2025-03-03",
    Ends = "2025-04-28",
    Curve = new XpCurve { Kind = CurveKind.EarlyDiscount, PerTier = 4000, FirstPercent = 50, RampTiers = 4 },
    Lanes = [new Lane(), new Lane { Id = "paid", Name = "Paid", Paid = true }],
    Weekly = new WeeklyBonus { PerWeek = 3, Xp = 500, FirstWeek = "2025-03-03" },
    ByHand = [new CatalogItem { Id = "season3:banner_deep", Name = "Deep banner" }],
};
(string Lane, string Item, int Amount)[][] tiers =
[
    [("free", "coins:gold", 100), ("paid", "skin:gold", 1)],
    [("free", "emote:wave", 1)],
    [("free", "skin:stock", 1), ("paid", "coins:gold", 300)],
    [("free", "coins:gold", 100)],
    [("free", "season3:banner_deep", 1), ("paid", "skin:red", 1)],
    [("free", "skin:gold", 1)],
];
// Each tuple row becomes one Tier, with its grants kept in the order written.
foreach (var tier in tiers)
{
    var grants = new List<Grant>();
    foreach (var (lane, item, amount) in tier)
        grants.Add(new Grant { Lane = lane, Item = item, Amount = amount });
    season.Tiers.Add(new Tier { Grants = grants });
}
// Hands the season's ByHand items to the catalog; the banner granted in the fifth tier is listed
// nowhere else.
catalog.AddByHand(season.ByHand);

// 2 sessions of 800 XP give 1600 XP a week; GoalTier 6 is the last tier defined above.
var casual = new Persona { Name = "Casual players", SessionsPerWeek = 2, XpPerSession = 800, GoalTier = 6 };
// 10 sessions of 1200 XP give 12000 XP a week.
var keen = new Persona { Name = "Keen players", SessionsPerWeek = 10, XpPerSession = 1200, JoinsOnDay = 10 };
// Today is set explicitly in UTC rather than read from the clock.
var context = new TrackContext
{
    Season = season,
    Seasons = [season],
    Catalog = catalog,
    Personas = [casual, keen],
    Today = new DateTime(2025, 2, 1, 0, 0, 0, DateTimeKind.Utc),
};

foreach (var finding in Linter.Run(context, Rules.All))
    Console.WriteLine(finding);

var spread = Pacing.Simulate(season, casual);
// A negative MidFinishDay means the middle run never finishes; otherwise the day is printed
// one-based, so 41 prints as day 42.
var half = spread.MidFinishDay >= 0 ? $"day {spread.MidFinishDay + 1}" : "never";
// Finishing is a fraction printed as a whole percent, so 0.42 prints as 42%; Mid[^1] is the tier
// reached on the middle run's last day.
Console.WriteLine($"{casual.Name} over {spread.Mid.Length} days: half finish by {half}, "
                  + $"{spread.Finishing * 100:0}% finish at all, tier {spread.Mid[^1]} in the middle run");
