namespace MiroRio.Core.Reporting;
/// <summary>POST /api/client/heartbeat — site-online analytics only, no
/// club association.</summary>
public interface IHeartbeatService
{
    /// <summary>Sends the heartbeat. Best-effort and analytics-only: returns
    /// <c>false</c> when it was not delivered.</summary>
    Task<bool> SendAsync(CancellationToken ct = default);
}
