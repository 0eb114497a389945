using System;
using System.Collections.Generic;
using System.Linq;

namespace RewardTrack
{
    /// <summary>
    /// Who plays, as far as how fast it gets from join to track end goes.
    /// </summary>
    [Serializable]
    public sealed class Persona
    {
        public string Name = "";
        public float SessionsPerWeek = 3f;
        public int XpPerSession = 1000;

        /// <summary>Which day the player joins on; 0 is the day the season starts.</summary>
        public int JoinsOnDay;

        /// <summary>The tier the player aims for.</summary>
        public int GoalTier;

        /// <summary>Share of each week's challenges the player does.</summary>
        public float ChallengeShare = 0.8f;
    }

    /// <summary>One persona's run through to the end of the season: the tier and the XP on each day.</summary>
    public sealed class Projection
    {
        public Persona Persona;

        /// <summary>Tier on each day of <see cref="SeasonDefinition.Days"/>; 0 before joining.</summary>
        public int[] TierOnDay = Array.Empty<int>();

        /// <summary>XP on each day; 0 before joining.</summary>
        public long[] XpOnDay = Array.Empty<long>();

        public int FinalTier;
        public int FinishDay = -1;

        /// <summary>The weeks already open when the persona joined that still count for them.</summary>
        public int OpenAtJoin;

        /// <summary>Day the persona first reaches <paramref name="tier"/>; -1 if they do not in this pass.</summary>
        public int DayOf(int tier)
        {
            for (int d = 0; d < TierOnDay.Length; d++)
                if (TierOnDay[d] >= tier) return d;
            return -1;
        }
    }

    /// <summary>What <see cref="Pacing.Simulate"/> gives, over the same days as the Projection.</summary>
    public sealed class Spread
    {
        public Persona Persona;

        /// <summary>
        /// The tenth percentile, the middle, and the ninetieth percentile of tier on each day. Read
        /// the middle first; <see cref="Projection.TierOnDay"/> on its own is the same question with
        /// every session counted exactly.
        /// </summary>
        public int[] Low = Array.Empty<int>(), Mid = Array.Empty<int>(), High = Array.Empty<int>();

        /// <summary>Day they reach the end of the track, half the time; -1 if they never do.</summary>
        public int MidFinishDay = -1;

        /// <summary>Share that reach the end of the track at all before the season ends.</summary>
        public double Finishing;
    }

    /// <summary>
    /// How fast a player gets through the rewards track.
    /// </summary>
    public static class Pacing
    {
        /// <summary>How far, either way, a session's XP lands from the persona's XP per session.</summary>
        public const double SessionSpread = 0.3;

        /// <summary>The exact run: every tier's day has no spread at all. <see cref="Simulate"/> has it.</summary>
        public static Projection Project(SeasonDefinition season, Persona persona) => Run(season, persona, null);

        private static Projection Run(SeasonDefinition season, Persona persona, Random random)
        {
            int days = season?.Days ?? 0;
            var projection = new Projection { Persona = persona, TierOnDay = new int[days], XpOnDay = new long[days] };
            if (days == 0 || persona == null) return projection;

            double[] dailyXp = new double[days];

            // The join day is clamped to the range 0 to days. Joining on day `days` means no day
            // is played.
            int joinDay = Math.Max(0, Math.Min(days, persona.JoinsOnDay));
            double xpPerSession = Math.Max(0, persona.XpPerSession);
            double perDay = Math.Max(0, persona.SessionsPerWeek) / 7.0;

            // Normal daily plays: the whole sessions of the daily rate, one more by chance for the
            // part left over, each worth xpPerSession give or take.
            for (int d = joinDay; d < days; d++)
            {
                // The exact run spreads fractional sessions evenly over the days. For example, 3
                // sessions a week at 1000 XP gives about 428.57 XP a day.
                if (random == null) { dailyXp[d] += Math.Max(0, persona.SessionsPerWeek) * xpPerSession / 7.0; continue; }
                // With 3 sessions a week, perDay is about 0.43, so a day has one session with
                // chance 0.43 and none otherwise.
                int whole = (int)Math.Floor(perDay) + (random.NextDouble() < perDay - Math.Floor(perDay) ? 1 : 0);
                // Each session is worth between 70% and 130% of xpPerSession, which is the ±0.3
                // width named by SessionSpread.
                for (int s = 0; s < whole; s++) dailyXp[d] += xpPerSession * (0.7 + 0.6 * random.NextDouble());
            }

            // Weekly challenge XP, a week every seven days from the first, spread over its seven days;
            // the persona gets its share of the challenges.
            float share = Math.Max(0, Math.Min(1, persona.ChallengeShare));
            if (share > 0 && season.Weekly.PerWeekXp > 0)
            {
                var first = Dates.Read(season.Weekly.FirstWeek);
                if (first != null && season.StartDay is { } start)
                {
                    // This is negative when the first week opens before the season starts. Such
                    // weeks fall before joinDay and go through the join handling below.
                    int firstDay = (int)Math.Floor((first.Value - start).TotalDays);
                    for (int weekDay = firstDay; weekDay < days; weekDay += 7)
                    {
                        int target = weekDay;
                        // The exact amount is share × PerWeekXp, while the random amount counts
                        // PerWeek challenges at Xp each. The two agree on average only when
                        // PerWeekXp equals PerWeek × Xp.
                        float weekAmount = share * season.Weekly.PerWeekXp;
                        if (random != null)
                        {
                            int challenges = 0;
                            for (int c = 0; c < season.Weekly.PerWeek; c++) if (random.NextDouble() < share) challenges++;
                            weekAmount = challenges * Math.Max(0, season.Weekly.Xp);
                        }

                        // For a week opened before joining: StayOpen gives the full amount from
                        // the join day, a week fully over is skipped, and otherwise only the
                        // remainder counts. For example, a week opening on day 0 with a join on
                        // day 3 gives 4/7 of the amount.
                        if (weekDay < joinDay)
                        {
                            if (season.Weekly.StayOpen) { target = joinDay; }
                            else if (weekDay + 7 <= joinDay) continue;
                            else { weekAmount = weekAmount * (weekDay + 7 - joinDay) / 7f; target = joinDay; }  // only the part of the week left after joining
                            projection.OpenAtJoin++;
                        }

                        // The week's XP is spread over seven days from its target. Days past the
                        // season end are cut off, so a week opening in the last days is only
                        // partly credited.
                        for (int d = target; d < Math.Min(days, target + 7); d++) dailyXp[d] += weekAmount / 7.0;
                    }
                }
            }

            // Cumulative XP to tier, day by day, noting the first day the track's end is reached.
            // A small tolerance first: dividing the season's weekly XP over seven days and adding them
            // back up can come to less than the weekly amount itself, and a whole number of days must
            // not be held up by a rounding error.
            double cumulative = 0;
            for (int d = 0; d < days; d++)
            {
                cumulative += dailyXp[d];
                // The 1e-6 tolerance is why the floor here cannot lose a point to float error.
                projection.XpOnDay[d] = (long)Math.Floor(cumulative + 1e-6);
                projection.TierOnDay[d] = TrackMath.TierFor(season, projection.XpOnDay[d]);
                if (projection.FinishDay < 0 && season.TierCount > 0 && projection.TierOnDay[d] >= season.TierCount)
                    projection.FinishDay = d;
            }

            // days is above zero here, so the last index exists.
            projection.FinalTier = projection.TierOnDay[days - 1];
            return projection;
        }
        /// <summary>
        /// The same run again and again, each with its sessions drawn by chance: the middle of the
        /// runs on each day, and the tenth and ninetieth percentiles either side of it.
        /// </summary>
        public static Spread Simulate(SeasonDefinition season, Persona persona, int runs = 200, int seed = 1)
        {
            int days = season?.Days ?? 0;
            var spread = new Spread { Persona = persona, Low = new int[days], Mid = new int[days], High = new int[days] };
            if (days == 0 || persona == null || runs < 1) return spread;

            // One generator is shared by all runs, so each run differs while the same seed
            // reproduces the whole set.
            var random = new Random(seed);
            var results = new int[runs][];
            var finishes = new List<int>();
            for (int r = 0; r < runs; r++)
            {
                var one = Run(season, persona, random);
                results[r] = one.TierOnDay;
                if (one.FinishDay >= 0) finishes.Add(one.FinishDay);
            }

            var column = new int[runs];
            for (int d = 0; d < days; d++)
            {
                for (int r = 0; r < runs; r++) column[r] = results[r][d];
                Array.Sort(column);
                // With 200 runs, the sorted indices 20, 100 and 180 give the low, middle and high
                // values. With 1 run, all three read index 0.
                spread.Low[d] = column[runs / 10];
                spread.Mid[d] = column[runs / 2];
                // The Min keeps the index inside the array for small run counts.
                spread.High[d] = column[Math.Min(runs - 1, runs * 9 / 10)];
            }

            spread.Finishing = (double)finishes.Count / runs;
            finishes.Sort();
            // This is the day by which half of all runs, not half of the finishers, reached the
            // end. It stays -1 when at most runs/2 runs finish.
            if (runs / 2 < finishes.Count) spread.MidFinishDay = finishes[runs / 2];
            return spread;
        }
    }
}
