using System.Collections.Generic;

namespace RewardTrack;

/// <summary>
/// One check of a season, kept apart from the code that shows it. Each rule yields
/// <see cref="Finding"/>s, with its own identifier, so one can grow or retire
/// without any other.
/// </summary>
public interface ITrackRule
{
    /// <summary>The rule's own name in the findings it yields: short, lower-case, with hyphens.</summary>
    string Id { get; }

    /// <summary>The findings in the season, in the order it was written in.</summary>
    IEnumerable<Finding> Check(TrackContext context);
}

/// <summary>How serious a <see cref="Finding"/> is.</summary>
public enum Severity
{
    /// <summary>Worth knowing; changes nothing.</summary>
    Info,
    /// <summary>Safe, but likely not what was meant.</summary>
    Warning,
    /// <summary>Cannot work as written.</summary>
    Error,
}
