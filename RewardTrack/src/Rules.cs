/*
 * Checks one season of a reward track against the item catalog, the other seasons and the
 * projected player pacing. Each check is a static method that turns a TrackContext into a lazy
 * stream of findings. All pairs each method with the identifier it registers under and fixes the
 * order in which findings are shown, so a renamed identifier must change in both places. The
 * methods share no state: each reads the season, catalog, seasons, projections and today from the
 * context, and most walk grants tier by tier through AllGrants. Tier 0 is passed where a finding
 * concerns the whole season.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RewardTrack;

/// <summary>The season's rules, one at a time, each an independent check.</summary>
public static class Rules
{
    /// <summary>More currency than this in a row is a run of filler.</summary>
    public const int MostCurrencyInARow = 3;

    /// <summary>A tier more than this many times the one before is a wall.</summary>
    public const double SteepestStep = 1.5;

    /// <summary>All the rules, in the order their findings are shown.</summary>
    public static IEnumerable<ITrackRule> All => new[]
    {
        new Rule("unknown-item", UnknownItems),
        new Rule("unknown-lane", UnknownLanes),
        new Rule("bad-amount", BadAmounts),
        new Rule("bad-curve", BadCurve),
        new Rule("bad-dates", BadDates),
        new Rule("code-name", CodeNames),
        new Rule("season-number", SeasonNumbers),
        new Rule("paid-on-free", PaidOnFree),
        new Rule("empty-tier", EmptyTiers),
        new Rule("given-twice", GivenTwice),
        new Rule("already-owned", AlreadyOwned),
        new Rule("currency-run", CurrencyRuns),
        new Rule("xp-jump", XpJumps),
        new Rule("persona-goal", PersonaGoals),
        new Rule("finishes-early", FinishesEarly),
        new Rule("kind-warning", KindWarnings),
        new Rule("by-hand", ByHand),
        new Rule("live-season", LiveSeason),
        new Rule("pacing", PacingSummary),
        new Rule("totals", Totals),
    };

    static IEnumerable<Finding> UnknownItems(TrackContext c)
    {
        foreach (var (tier, g) in c.Season.AllGrants())
            if (!c.Catalog.Knows(g.Item))
            {
                // The message depends on whether the catalog recognises the item's kind: an
                // unknown kind lists every kind the catalog has, and a known kind adds that kind's
                // hint when the hint is not empty.
                var about = c.Catalog.KindOf(g.Item);
                yield return TrackContext.Error("unknown-item", tier,
                    about is null
                        ? $"\"{g.Item}\" is of no kind the game has ({string.Join(", ", c.Catalog.Kinds.Select(k => k.Id))})"
                        : $"\"{g.Item}\" is no {about.Name} the game has" + (about.Hint.Length > 0 ? $": {about.Hint}" : ""));
            }
    }

    static IEnumerable<Finding> UnknownLanes(TrackContext c)
    {
        // LaneOf compares lane ids with ==, so a lane id differing only in case counts as absent.
        foreach (var (tier, g) in c.Season.AllGrants())
            if (c.Season.LaneOf(g.Lane) is null)
                yield return TrackContext.Error("unknown-lane", tier, $"\"{g.Item}\" is on the lane \"{g.Lane}\", which the season has not");
    }

    static IEnumerable<Finding> BadAmounts(TrackContext c)
    {
        foreach (var (tier, g) in c.Season.AllGrants())
        {
            var kind = c.Catalog.KindOf(g.Item);
            // An amount under 1 is an error for any item. An amount above 1 is an error only when
            // the kind is known and not stackable, so an item of unknown kind given 5 times is
            // reported only by unknown-item.
            if (g.Amount < 1)
                yield return TrackContext.Error("bad-amount", tier, $"\"{g.Item}\" is given {g.Amount} times");
            else if (g.Amount > 1 && kind is not null && !kind.Stackable)
                yield return TrackContext.Error("bad-amount", tier, $"\"{g.Item}\" is given {g.Amount} times; a {kind.Name} is given once");
        }
    }

    static IEnumerable<Finding> BadCurve(TrackContext c)
    {
        var curve = c.Season.Curve;
        // A null table counts as 0 entries. With 40 tiers and 38 entries this yields one error at
        // tier 0, and XpOf then charges PerTier for tiers 39 and 40.
        if (curve.Kind == CurveKind.Table && (curve.Table?.Count ?? 0) != c.Season.TierCount)
            yield return TrackContext.Error("bad-curve", 0, $"the table has {curve.Table?.Count ?? 0} tiers' experience for {c.Season.TierCount} tiers");
        if (curve.Kind == CurveKind.EarlyDiscount && (curve.FirstPercent is < 1 or > 100))
            yield return TrackContext.Error("bad-curve", 0, $"the first tier costs {curve.FirstPercent}% of the rest: give it 1 to 100");
        // Every tier's cost goes through XpOf, so one bad setting can yield an error per tier. For
        // example, with PerTier 1, FirstPercent 40 and a ramp of 5, tier 1 costs 0.4 XP, which
        // rounds to 0.
        for (var tier = 1; tier <= c.Season.TierCount; tier++)
            if (TrackMath.XpOf(curve, tier) < 1)
                yield return TrackContext.Error("bad-curve", tier, $"the tier costs {TrackMath.XpOf(curve, tier)} XP");
    }

    static IEnumerable<Finding> BadDates(TrackContext c)
    {
        var s = c.Season;
        // With both dates blank, one warning stands in for all date checks, and yield break keeps
        // the two no-day errors below from following it. With only one blank, that one is reported
        // as no day.
        if (string.IsNullOrWhiteSpace(s.Starts) && string.IsNullOrWhiteSpace(s.Ends))
        {
            yield return TrackContext.Warning("bad-dates", 0, "the season has no dates, so no pacing can be projected");
            yield break;
        }
        if (s.StartDay is null)
            yield return TrackContext.Error("bad-dates", 0, $"its start \"{s.Starts}\" is no day (yyyy-MM-dd)");
        if (s.EndDay is null)
            yield return TrackContext.Error("bad-dates", 0, $"its end \"{s.Ends}\" is no day (yyyy-MM-dd)");
        if (s.StartDay is { } from && s.EndDay is { } to)
        {
            if (to <= from)
                yield return TrackContext.Error("bad-dates", 0, "it ends before it starts");
            // Ranges are half-open: a season ending on the day another starts does not overlap it.
            // Each season's own run reports the pair, so an overlap appears under both seasons.
            foreach (var other in c.Seasons)
                if (!ReferenceEquals(other, s) && other.StartDay is { } f && other.EndDay is { } t && from < t && f < to)
                    yield return TrackContext.Error("bad-dates", 0, $"it overlaps season {other.Number}, {other.Name}");
        }
        // The first week is read only when the bonus gives experience. PerWeekXp is 0 whenever
        // either factor is 0 or below.
        if (s.Weekly.PerWeekXp > 0 && Dates.Read(s.Weekly.FirstWeek) is null)
            yield return TrackContext.Error("bad-dates", 0, $"the weekly bonus's first week \"{s.Weekly.FirstWeek}\" is no day (yyyy-MM-dd)");
    }

    static IEnumerable<Finding> CodeNames(TrackContext c)
    {
        var id = c.Season.Identifier;
        // Identifier falls back to a name derived from Name when CodeName is blank, so the clash
        // check below compares derived names as well.
        if (!CSharp.IsIdentifier(id))
            yield return TrackContext.Error("code-name", 0, $"\"{id}\" cannot name the season in code: give it a code name of letters and digits");
        foreach (var other in c.Seasons)
            if (!ReferenceEquals(other, c.Season) && other.Identifier == id)
                yield return TrackContext.Error("code-name", 0, $"season {other.Number} has the same code name, {id}");
    }

    static IEnumerable<Finding> SeasonNumbers(TrackContext c)
    {
        if (c.Season.Number < 0)
            yield return TrackContext.Error("season-number", 0, "a season's number is 0 or more");
        // Excluding the season itself by reference means every other season with the same number
        // yields its own error.
        foreach (var other in c.Seasons)
            if (!ReferenceEquals(other, c.Season) && other.Number == c.Season.Number)
                yield return TrackContext.Error("season-number", 0, $"{other.Name} is season {other.Number} too");
    }

    static IEnumerable<Finding> PaidOnFree(TrackContext c)
    {
        foreach (var (tier, g) in c.Season.AllGrants())
        {
            var item = c.Catalog.ItemOf(g.Item);
            // Both patterns fail on null, so an unknown item or unknown lane is left to the rules
            // that report those.
            if (item is { Paid: true } && c.Season.LaneOf(g.Lane) is { Paid: false } free)
                yield return TrackContext.Error("paid-on-free", tier, $"\"{g.Item}\" is sold, so it is never earned on the {free.Name} lane");
        }
    }

    static IEnumerable<Finding> EmptyTiers(TrackContext c)
    {
        // The free lane is the first lane not marked Paid, and null entries are skipped. Without
        // one, only wholly empty tiers are reported.
        var free = c.Season.Lanes?.FirstOrDefault(l => l is { Paid: false });
        for (var tier = 1; tier <= c.Season.TierCount; tier++)
        {
            var grants = c.Season.GrantsOf(tier);
            if (grants.Count == 0)
                yield return TrackContext.Warning("empty-tier", tier, "the tier gives nothing");
            else if (tier == 1 && free is not null && grants.All(g => g.Lane != free.Id))
                yield return TrackContext.Warning("empty-tier", tier, $"the first tier gives nothing on the {free.Name} lane: give every player something at once");
        }
    }

    static IEnumerable<Finding> GivenTwice(TrackContext c)
    {
        // Keys are compared ordinally. Each non-stackable item maps to the tier where it first
        // appears, so a third grant of the same item warns again and still names that first tier.
        var first = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (tier, g) in c.Season.AllGrants())
        {
            // Only a known stackable kind is skipped, so items of unknown kind are still checked
            // for repeats.
            if (c.Catalog.KindOf(g.Item) is { Stackable: true })
                continue;
            if (first.TryGetValue(g.Item, out var earlier))
                yield return TrackContext.Warning("given-twice", tier, $"\"{g.Item}\" is given at tier {earlier} already");
            else
                first[g.Item] = tier;
        }
    }

    static IEnumerable<Finding> AlreadyOwned(TrackContext c)
    {
        foreach (var (tier, g) in c.Season.AllGrants())
            if (c.Catalog.ItemOf(g.Item) is { StartsOwned: true })
                yield return TrackContext.Warning("already-owned", tier, $"everyone has \"{g.Item}\" from the start");
    }

    static IEnumerable<Finding> CurrencyRuns(TrackContext c)
    {
        var free = c.Season.Lanes?.FirstOrDefault(l => l is { Paid: false });
        if (free is null)
            yield break;
        var run = 0;
        for (var tier = 1; tier <= c.Season.TierCount; tier++)
        {
            var grants = c.Season.GrantsOf(tier).Where(g => g.Lane == free.Id).ToList();
            // A tier counts toward the run only if it has free-lane grants and all of them are
            // stackable. A tier with no free-lane grant resets the run. Because the warning fires
            // only when the run first reaches 4, six such tiers from 3 to 8 give one warning, at
            // tier 6, naming tiers 3 to 6.
            run = grants.Count > 0 && grants.All(g => c.Catalog.KindOf(g.Item) is { Stackable: true }) ? run + 1 : 0;
            if (run == MostCurrencyInARow + 1)
                yield return TrackContext.Warning("currency-run", tier, $"tiers {tier - run + 1} to {tier} give only currency: more than {MostCurrencyInARow} in a row reads as filler");
        }
    }

    static IEnumerable<Finding> XpJumps(TrackContext c)
    {
        for (var tier = 2; tier <= c.Season.TierCount; tier++)
        {
            var before = TrackMath.XpOf(c.Season.Curve, tier - 1);
            var now = TrackMath.XpOf(c.Season.Curve, tier);
            // The check before > 0 avoids dividing by zero. A cost of 1000 followed by 1600
            // exceeds 1500 and shows as 1.6×; a tier of exactly 1500 passes.
            if (before > 0 && now > before * SteepestStep)
                yield return TrackContext.Warning("xp-jump", tier, $"the tier costs {now} XP, {(double)now / before:0.#}× the one before: a wall players feel");
        }
    }

    static IEnumerable<Finding> PersonaGoals(TrackContext c)
    {
        foreach (var p in c.Projections)
            if (p.Persona.GoalTier > 0 && p.TierOnDay.Length > 0 && p.FinalTier < p.Persona.GoalTier)
                yield return TrackContext.Warning("persona-goal", 0,
                    $"{p.Persona.Name} reach tier {p.FinalTier} by the end, short of tier {p.Persona.GoalTier}");
    }

    static IEnumerable<Finding> FinishesEarly(TrackContext c)
    {
        var days = c.Season.Days;
        foreach (var p in c.Projections)
            if (p.FinishDay >= 0 && p.FinishDay < days / 2)
                yield return TrackContext.Warning("finishes-early", 0,
                    $"{p.Persona.Name} finish on day {p.FinishDay + 1} of {days}: the season's second half has nothing left for them");
    }

    static IEnumerable<Finding> KindWarnings(TrackContext c)
    {
        // Yields one finding per kind with a warning. It lists each tier once, in ascending order
        // because AllGrants runs tier by tier, and places the finding at the first of them.
        var seen = new Dictionary<KindInfo, List<int>>();
        foreach (var (tier, g) in c.Season.AllGrants())
            if (c.Catalog.KindOf(g.Item) is { Warning: { Length: > 0 } } kind)
            {
                if (!seen.TryGetValue(kind, out var tiers))
                    seen[kind] = tiers = [];
                if (!tiers.Contains(tier))
                    tiers.Add(tier);
            }
        foreach (var (kind, tiers) in seen)
            yield return TrackContext.Warning("kind-warning", tiers[0], $"{kind.Name} at tier {string.Join(", ", tiers)}: {kind.Warning}");
    }

    static IEnumerable<Finding> ByHand(TrackContext c)
    {
        // One finding lists every grant of an item added by hand. Then one more follows for each
        // id in KnownToo.
        var made = c.Season.AllGrants().Where(g => c.Catalog.ByHand(g.Grant.Item)).ToList();
        if (made.Count > 0)
            yield return TrackContext.Info("by-hand", 0, "added by hand, not from the game: " +
                string.Join(", ", made.Select(g => $"{c.Catalog.NameOf(g.Grant.Item)} (tier {g.Tier})")));
        foreach (var id in c.Catalog.KnownToo)
            yield return TrackContext.Info("by-hand", 0, $"\"{id}\" is the game's now: its entry by hand can go");
    }

    static IEnumerable<Finding> LiveSeason(TrackContext c)
    {
        // The range is half-open, so on its end day the season is no longer reported as on.
        if (c.Season.StartDay is { } from && c.Season.EndDay is { } to && c.Today >= from && c.Today < to)
            yield return TrackContext.Info("live-season", 0, "the season is on: a change to a tier players have passed reaches none of them");
    }

    static IEnumerable<Finding> PacingSummary(TrackContext c)
    {
        foreach (var p in c.Projections)
        {
            if (p.TierOnDay.Length == 0)
                continue;
            // FinishDay counts from 0: index 20 gives week 20/7+1 = 3 and day 21.
            var outcome = p.FinishDay >= 0
                ? $"finish in week {p.FinishDay / 7 + 1} (day {p.FinishDay + 1})"
                : $"reach tier {p.FinalTier} of {c.Season.TierCount}";
            // The open-weeks note appears only when more than one week is open at joining.
            var when = p.OpenAtJoin > 1 ? $", {p.OpenAtJoin} weeks of bonus open when they join" : "";
            yield return TrackContext.Info("pacing", 0, $"{p.Persona.Name} {outcome}{when}");
        }
    }

    static IEnumerable<Finding> Totals(TrackContext c)
    {
        var counts = new SortedDictionary<string, long>(StringComparer.Ordinal);
        foreach (var (_, g) in c.Season.AllGrants())
        {
            // Stackable grants are summed by item name and amount. Other grants count one each
            // under their kind's name, or under the id's text before its first colon when the kind
            // is unknown. The keys are sorted ordinally and use invariant N0 formatting, so a
            // total of 12500 prints as 12,500.
            var stackable = c.Catalog.KindOf(g.Item)?.Stackable == true;
            var name = stackable ? c.Catalog.NameOf(g.Item) : c.Catalog.KindOf(g.Item)?.Name ?? Ids.KindOf(g.Item);
            counts[name] = (counts.TryGetValue(name, out var n) ? n : 0) + (stackable ? g.Amount : 1);
        }
        if (counts.Count > 0)
            yield return TrackContext.Info("totals", 0, string.Join(" · ", counts.Select(p => $"{p.Key} {p.Value.ToString("N0", CultureInfo.InvariantCulture)}")));
    }
}
