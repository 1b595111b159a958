namespace MiroRio.Core.Reporting;
/// <summary>POST /api/client/setup-report — the setup report submission.</summary>
public interface IReportService
{
    /// <summary>Serializes <paramref name="report"/> and submits it.</summary>
    Task<ReportOutcome> SubmitAsync(SetupReport report, CancellationToken ct = default);
}
