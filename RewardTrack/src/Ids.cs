using System;
using System.Globalization;
using System.Linq;

namespace RewardTrack;

/// <summary>
/// Rewards are identified <c>rewardkind:templateId</c> — <c>reward:67:what</c>,
/// <c>stickerpack:74:X</c>, <c>progressbarcontribution:99:75</c> — and a season names its
/// own as <c>season3:banner_deep</c>.
/// </summary>
public static class Ids
{
    /// <summary>The kind of an id, ahead of its colon; empty when there is none.</summary>
    public static string KindOf(string id)
    {
        // A null id gives -1, so both it and an id without a colon have no kind.
        var at = id?.IndexOf(':') ?? -1;
        // A leading colon (at 0) also yields no kind.
        return at > 0 ? id![..at] : "";
    }

    /// <summary>The name, without its kind.</summary>
    public static string NameOf(string id)
    {
        var at = id?.IndexOf(':') ?? -1;
        // Unlike KindOf, a leading colon still strips it: ":x" gives "x". No colon returns the
        // whole id.
        return at >= 0 ? id![(at + 1)..] : id ?? "";
    }

    /// <summary>The id a kind and a name make.</summary>
    public static string Of(string kind, string name) => kind + ":" + name;
}

/// <summary>
/// Dates are read in one format, yyyy-MM-dd, never in the machine's culture, and as
/// days in UTC.
/// </summary>
public static class Dates
{
    public const string Format = "yyyy-MM-dd";

    /// <summary>The day, or null when the text is no day.</summary>
    public static DateTime? Read(string? text) =>
        DateTime.TryParseExact(text?.Trim(), Format, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
            : null;

    /// <summary>The day's own text.</summary>
    public static string Write(DateTime day) => day.ToString(Format, CultureInfo.InvariantCulture);

    /// <summary>The Monday of the week the day is in. Weeks run Monday to Sunday.</summary>
    public static DateTime MondayOf(DateTime day)
    {
        var d = day.Date;
        // DayOfWeek counts Sunday as 0, so Monday is the 6th day back from it.
        var back = ((int)d.DayOfWeek + 6) % 7;
        return d.AddDays(-back);
    }

    /// <summary>The 42 days, six weeks from the Monday on or before the month's first, that show the month.</summary>
    public static DateTime[] MonthGrid(int year, int month)
    {
        // Six weeks always cover a month, even a 31-day one starting on a Sunday.
        var first = MondayOf(new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc));
        var days = new DateTime[42];
        for (var i = 0; i < days.Length; i++)
            days[i] = first.AddDays(i);
        return days;
    }
}
