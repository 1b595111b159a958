namespace MiroRio.Core.Api;

public static class CampEventSelection
{
    public const int DefaultLimit = 5;

    /// <summary>
    /// Upcoming camps soonest first, falling back to the most recent past
    /// camps when nothing is scheduled ahead. Taking only upcoming would
    /// leave the list empty after every camp has finished.
    /// </summary>
    public static IReadOnlyList<CampEvent> Upcoming(IEnumerable<CampEvent> events, DateTimeOffset now, int limit = DefaultLimit)
    {
        // Materialized once because the source is enumerated again for the fallback.
        List<CampEvent> all = events.ToList();

        // Undated camps sort after dated ones in both orderings.
        List<CampEvent> upcoming = all
            .Where(camp => FinishesAt(camp) >= now)
            .OrderBy(camp => camp.StartDate ?? DateTimeOffset.MaxValue)
            .Take(limit)
            .ToList();

        return upcoming.Count > 0
            ? upcoming
            : all.OrderByDescending(camp => camp.StartDate ?? DateTimeOffset.MinValue).Take(limit).ToList();
    }

    /// <summary>
    /// A camp with neither date never finishes, so it always counts as upcoming.
    /// </summary>
    private static DateTimeOffset FinishesAt(CampEvent camp) =>
        camp.EndDate ?? camp.StartDate ?? DateTimeOffset.MaxValue;
}
