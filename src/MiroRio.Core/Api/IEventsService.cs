namespace MiroRio.Core.Api;
/// <summary>Reads the camp events and the setup-active events with their plans.</summary>
public interface IEventsService
{
    /// <summary>All events visible to the signed-in user.</summary>
    Task<IReadOnlyList<CampEvent>> GetEventsAsync(CancellationToken ct = default);

    /// <summary>The events that have an active setup plan.</summary>
    Task<IReadOnlyList<SetupEvent>> GetSetupEventsAsync(CancellationToken ct = default);
}
