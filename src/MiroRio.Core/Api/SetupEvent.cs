namespace MiroRio.Core.Api;
/// <summary>A setup-active event paired with its parsed <see cref="SetupPlan"/>.</summary>
public sealed record SetupEvent(CampEvent Event, SetupPlan Plan);
