using System.Collections.Generic;

namespace RewardTrack;

/// <summary>Writes seasons out in one form, under one name and path.</summary>
public interface ITrackExporter
{
    string Name { get; }

    string Path { get; }

    /// <summary>
    /// Returns the text for all the seasons at once.
    /// </summary>
    string Write(IReadOnlyList<SeasonDefinition> seasons);
}
