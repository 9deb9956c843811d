namespace BelneVan.Adem.Agents.Core;

/// <summary>
///     A range of time from Start to End.
/// </summary>
public sealed record DateTimeRange(DateTime Start, DateTime End)
{
    /// <summary>
    ///     The range as given; End must not come before Start.
    /// </summary>
    public static DateTimeRange Create(DateTime start, DateTime end) =>
        end < start ? throw new ArgumentException($"Range end {end:O} comes before its start {start:O}.") : new(start, end);

    /// <summary>
    ///     A valid range between the two times, whichever comes first.
    /// </summary>
    public static DateTimeRange CreateValid(DateTime first, DateTime second) =>
        first <= second ? new(first, second) : new(second, first);

    public bool ContainsInclusively(DateTime time) => Start <= time && time <= End;
}
