using System;
using System.Collections.Generic;
using System.Linq;

namespace RewardTrack;

/// <summary>
/// What a tier costs, and the running totals over a season's tiers.
/// </summary>
public static class TrackMath
{
    /// <summary>
    /// Experience to complete one tier, by its place. A tier a table does not hold
    /// falls back to <see cref="XpCurve.PerTier"/>.
    /// </summary>
    public static int XpOf(XpCurve? curve, int tier)
    {
        if (curve is null)
            return 0;
        switch (curve.Kind)
        {
            case CurveKind.Table:
                // A tier past the table's end costs PerTier rather than failing, so BadCurve
                // compares the count itself.
                return curve.Table is null || tier < 1 || tier > curve.Table.Count
                    ? curve.PerTier
                    : curve.Table[tier - 1];
            case CurveKind.EarlyDiscount:
                // From RampTiers on, and for a ramp of 1 or less, the tier costs the flat rate,
                // which also avoids dividing by zero below.
                if (curve.RampTiers <= 1 || tier >= curve.RampTiers)
                    return curve.PerTier;
                // Linear from FirstPercent at tier 1 towards 100 at RampTiers. With 50%, 5 tiers
                // and 1000: tier 2 is 62.5%, 625 XP; tier 3 is 750.
                var percent = curve.FirstPercent
                              + (100d - curve.FirstPercent) * (Math.Max(1, tier) - 1) / (curve.RampTiers - 1);
                // Midpoints round away from zero, so 62.5 becomes 63, not 62 as banker's rounding
                // would give.
                return (int)Math.Round(curve.PerTier * percent / 100, MidpointRounding.AwayFromZero);
            default:
                return curve.PerTier;
        }
    }

    /// <summary>Every tier's cost, in order, as a column to write by hand.</summary>
    public static List<int> TableOf(SeasonDefinition season)
    {
        var all = new List<int>();
        for (var tier = 1; tier <= season.TierCount; tier++)
            all.Add(XpOf(season.Curve, tier));
        return all;
    }

    /// <summary>The experience a player needs to reach the tier at this place in it.</summary>
    public static long TotalTo(SeasonDefinition season, int tier)
    {
        var total = 0L;
        for (var t = 1; t <= Math.Min(tier, season.TierCount); t++)
            total += Math.Max(0, XpOf(season.Curve, t));
        return total;
    }

    /// <summary>The tier a player's running total leaves them on: 0 before the first, the last tier when it is done.</summary>
    public static int TierFor(SeasonDefinition season, long xp)
    {
        var total = 0L;
        for (var tier = 1; tier <= season.TierCount; tier++)
        {
            total += Math.Max(0, XpOf(season.Curve, tier));
            // Reaching a tier's total exactly completes it: with 1000 per tier, 999 is tier 0 and
            // 1000 is tier 1.
            if (xp < total)
                return tier - 1;
        }
        return season.TierCount;
    }
}
