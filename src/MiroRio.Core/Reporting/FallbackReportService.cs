/*
 * Asks the primary service first and calls the fallback only when the primary did not deliver. A
 * delivered primary result is returned as it is.
 */
namespace MiroRio.Core.Reporting;

/// <summary>
/// 先試正常路徑，失敗時走備援——常見組合是「HTTP endpoint → 本機 JSON 檔」，
/// 活動現場有網路就照常送，網路掛掉時助教仍拿得到證據。
/// </summary>
public sealed class FallbackReportService : IReportService
{
    private readonly IReportService _primary;
    private readonly IReportService _fallback;

    public FallbackReportService(IReportService primary, IReportService fallback)
    {
        _primary = primary;
        _fallback = fallback;
    }

    public async Task<ReportOutcome> SubmitAsync(SetupReport report, CancellationToken ct = default)
    {
        var first = await _primary.SubmitAsync(report, ct);
        if (first.Delivered)
        {
            return first;
        }

        var second = await _fallback.SubmitAsync(report, ct);
        // Details of both attempts are joined, and ConfigurationChanged comes from the primary. So
        // a 409 followed by a successful local save still gives Delivered true with
        // ConfigurationChanged true.
        return second.Delivered
            ? new ReportOutcome(true, first.Detail + second.Detail, first.ConfigurationChanged)
            : new ReportOutcome(false, first.Detail + second.Detail, first.ConfigurationChanged);
    }
}
