namespace MiroRio.Core.Reporting;
/// <summary>Assembles the setup report (machine collection + verification links)
/// and submits it over HTTP.</summary>
public interface ISetupReporter
{
    /// <summary>Collects the full report and submits it via
    /// <see cref="IReportService"/>.</summary>
    Task<ReportOutcome> ReportAsync(CancellationToken ct = default);

    /// <summary>Builds the report JSON without submitting it.</summary>
    Task<string> BuildJsonAsync(CancellationToken ct = default);
}
