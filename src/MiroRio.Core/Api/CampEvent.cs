namespace MiroRio.Core.Api;

/// <summary>
/// A camp the API knows about, as returned by <c>GET /api/client/events</c>.
/// Property names match the wire format, giving the default web serialiser
/// nothing to configure.
/// </summary>
public sealed record CampEvent(
    int Id,
    string Name,
    DateTimeOffset? StartDate,
    DateTimeOffset? EndDate,
    string Location);
