using System;
using System.Collections.Generic;
using System.Linq;

namespace RewardTrack;

/// <summary>
/// A season's reward track, laid out the way its board lays out: the tiers down and
/// the lanes across.
/// </summary>
[Serializable]
public sealed class SeasonDefinition
{
    /// <summary>
    /// Version of the stored layout.
    /// </summary>
    public int Schema = 1;

    /// <summary>Which season of the series, from 0.</summary>
    public int Number;

    public string Name = "";

    /// <summary>Its name in the game's code, "season3". Derived from the name when left empty.</summary>
    public string CodeName = "";

    /// <summary>The day the season begins, yyyy-MM-dd. Empty if unknown.</summary>
    public string Starts = "";

    /// <summary>The day the season ends. The track is paced between the two.</summary>
    public string Ends = "";

    public XpCurve Curve = new();

    /// <summary>0, or the milestone every this many tiers.</summary>
    public int MilestoneEvery = 5;

    /// <summary>
    /// A new season starts with one free lane.
    /// </summary>
    public List<Lane> Lanes = [new Lane()];

    public List<Tier> Tiers = [];

    /// <summary>Free experience each week of the season.</summary>
    public WeeklyBonus Weekly = new();

    /// <summary>Things the season needs that the game does not ship, one entry each.</summary>
    public List<CatalogItem> ByHand = [];

    public int TierCount => Tiers?.Count ?? 0;

    /// <summary>
    /// A blank code name falls back to one built from Name, so two seasons with similar names can
    /// clash.
    /// </summary>
    public string Identifier =>
        string.IsNullOrWhiteSpace(CodeName) ? CSharp.IdentifierFrom(Name) : CodeName.Trim();

    /// <summary>
    /// Tier 0 and a setting of 0 or less never make a milestone.
    /// </summary>
    public bool IsMilestone(int tier) => MilestoneEvery > 0 && tier > 0 && tier % MilestoneEvery == 0;

    /// <summary>The day the season starts, if it is set and sound.</summary>
    public DateTime? StartDay => Dates.Read(Starts);

    /// <summary>The day the season ends.</summary>
    public DateTime? EndDay => Dates.Read(Ends);

    /// <summary>Days between the two, 0 when there are not both.</summary>
    public int Days => StartDay is { } from && EndDay is { } to && to > from ? (int)(to - from).TotalDays : 0;

    public Lane? LaneOf(string id) =>
        Lanes?.FirstOrDefault(l => l is not null && l.Id == id);

    /// <summary>
    /// Out-of-range tiers and null tiers give an empty list rather than throwing.
    /// </summary>
    public IReadOnlyList<Grant> GrantsOf(int tier) =>
        tier >= 1 && tier <= TierCount ? Tiers[tier - 1]?.Grants ?? (IReadOnlyList<Grant>)new Grant[0] : new Grant[0];

    /// <summary>Every grant, tier by tier, each tier's in order.</summary>
    public IEnumerable<(int Tier, Grant Grant)> AllGrants()
    {
        // Null grants are skipped here, so every rule that walks AllGrants never sees one.
        for (var tier = 1; tier <= TierCount; tier++)
            foreach (var g in GrantsOf(tier))
                if (g is not null)
                    yield return (tier, g);
    }
}

[Serializable]
public sealed class Lane
{
    /// <summary>
    /// Matches Grant.Lane's default, so a default grant lands on the default lane.
    /// </summary>
    public string Id = "free";

    public string Name = "Free";

    /// <summary>Only those who paid earn on a paid lane.</summary>
    public bool Paid;
}

[Serializable]
public sealed class Tier
{
    public List<Grant> Grants = [];
}

/// <summary>
/// One thing one lane earns at one tier. Claiming the tier earns all of them.
/// </summary>
[Serializable]
public sealed class Grant
{
    /// <summary>Which lane they come from: free or paid.</summary>
    public string Lane = "free";

    /// <summary>The item, by id: "reward:67:what" — <see cref="Ids"/> — or "season3:banner_deep" for one the game does not have.</summary>
    public string Item = "";

    /// <summary>How many. More than 1 only for currency: an item is given once.</summary>
    public int Amount = 1;
}

/// <summary>
/// How much experience a tier costs: the same every tier, cheaper for the first few,
/// or written out tier by tier.
/// </summary>
[Serializable]
public sealed class XpCurve
{
    public CurveKind Kind = CurveKind.Flat;

    /// <summary>What a flat tier costs, and what the early discount's remaining tiers cost.</summary>
    public int PerTier = 1000;

    /// <summary>How much of a tier the first costs, as a percentage; 100 costs the same as every other.</summary>
    public int FirstPercent = 50;

    /// <summary>How many tiers the discount stretches over, the first being cheapest.</summary>
    public int RampTiers = 5;

    /// <summary>Each tier's own experience, in order, where the pacing is written out by hand.</summary>
    public List<int> Table = [];
}

/// <summary>
/// How a tier's experience is paced: the same, rising, or written out tier by tier.
/// </summary>
public enum CurveKind
{
    /// <summary>The same at every tier: <see cref="XpCurve.PerTier"/>.</summary>
    Flat,

    /// <summary>Cheapest at the first, then rising to the flat rate over the ramp.</summary>
    EarlyDiscount,

    /// <summary>Each tier's own, written out one by one.</summary>
    Table,
}

/// <summary>
/// Free experience given each week of the season.
/// </summary>
[Serializable]
public sealed class WeeklyBonus
{
    /// <summary>
    /// How many bonuses a week gives.
    /// </summary>
    public int PerWeek;

    /// <summary>Its experience, times <see cref="PerWeek"/>.</summary>
    public int Xp;

    /// <summary>The experience a week gives: <see cref="PerWeek"/> times <see cref="Xp"/>, never below 0.</summary>
    public int PerWeekXp => Math.Max(0, PerWeek) * Math.Max(0, Xp);

    /// <summary>Monday of the first week it is on, yyyy-MM-dd.</summary>
    public string FirstWeek = "";

    /// <summary>Whether a closed week's bonus stays open until it is claimed.</summary>
    public bool StayOpen = true;
}
