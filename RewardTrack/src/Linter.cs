using System;
using System.Collections.Generic;
using System.Linq;

namespace RewardTrack
{
    /// <summary>
    /// One thing the linter found, with how serious it is, the rule and the tier it is about.
    /// </summary>
    public sealed class Finding
    {
        public Severity Severity;
        public string Rule = "";
        public int Tier;
        public string Message = "";

        /// <summary>
        /// Tier 0 means the finding is about no particular tier, so no tier is printed.
        /// </summary>
        public override string ToString() =>
            Severity.ToString().ToUpperInvariant() + " " + Rule + (Tier > 0 ? " · tier " + Tier : "") + ": " + Message;
    }

    /// <summary>
    /// One rule, made of its id and the check it runs against a context.
    /// </summary>
    public sealed class Rule : ITrackRule
    {
        private readonly Func<TrackContext, IEnumerable<Finding>> check;

        public Rule(string id, Func<TrackContext, IEnumerable<Finding>> check)
        {
            Id = id;
            this.check = check;
        }

        public string Id { get; }
        public IEnumerable<Finding> Check(TrackContext context) => check(context);
    }

    /// <summary>Everything the checks are run against: the seasons, the goods, who plays.</summary>
    public sealed class TrackContext
    {
        public SeasonDefinition Season;
        public IReadOnlyList<SeasonDefinition> Seasons = Array.Empty<SeasonDefinition>();
        public Catalog Catalog = new Catalog();
        public IReadOnlyList<Persona> Personas = Array.Empty<Persona>();
        /// <summary>
        /// This defaults to the UTC date at the moment the context is built.
        /// </summary>
        public DateTime Today = DateTime.UtcNow.Date;

        /// <summary>
        /// How fast each persona gets there, against the season as written; worked out once, when
        /// first asked for.
        /// </summary>
        private List<Projection> projections;

        /// <summary>
        /// The projections are computed on first read and cached. Changing Season or Personas
        /// afterwards does not refresh them.
        /// </summary>
        public IReadOnlyList<Projection> Projections => projections ??= Personas.Select(p => Pacing.Project(Season, p)).ToList();

        public static Finding Error(string rule, int tier, string message) => Make(Severity.Error, rule, tier, message);
        public static Finding Warning(string rule, int tier, string message) => Make(Severity.Warning, rule, tier, message);
        public static Finding Info(string rule, int tier, string message) => Make(Severity.Info, rule, tier, message);

        private static Finding Make(Severity severity, string rule, int tier, string message)
            => new Finding { Severity = severity, Rule = rule, Tier = tier, Message = message };
    }

    /// <summary>
    /// Runs the rules over a context. A rule that throws becomes an error finding of its own; the
    /// findings come most serious first, then by tier.
    /// </summary>
    public static class Linter
    {
        public static List<Finding> Run(TrackContext context, IEnumerable<ITrackRule> rules)
        {
            var all = new List<Finding>();

            foreach (var rule in rules)
            {
                // Findings are added as they are enumerated. If a rule throws partway, the
                // findings it yielded before the throw are kept, along with the error. A finding
                // that leaves Rule empty is credited to the rule that produced it.
                try { foreach (var finding in rule.Check(context) ?? Enumerable.Empty<Finding>()) { if (string.IsNullOrEmpty(finding.Rule)) finding.Rule = rule.Id; all.Add(finding); } }
                catch (Exception ex) { all.Add(TrackContext.Error(rule.Id, 0, "the rule failed: " + ex.GetType().Name + ": " + ex.Message)); }
            }

            // Sorting is by Severity's numeric value, highest first, then by ascending tier. The
            // sort is stable, so ties keep the order the rules ran in.
            return all.OrderByDescending(f => f.Severity).ThenBy(f => f.Tier).ToList();
        }
    }
}
