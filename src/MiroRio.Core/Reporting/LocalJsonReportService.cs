/*
 * Writes the report's JSON through the platform abstraction to a per-machine file in the user's
 * local data folder. On success the outcome's detail names the path that was written.
 */
using MiroRio.Core.Platform;

namespace MiroRio.Core.Reporting;

/// <summary>
/// 把 report 存成一個 JSON 檔（給助教抓掛成附件，或日後手動上傳）。
/// 不是正常路徑，是回報 endpoint 的備胎。
/// </summary>
public sealed class LocalJsonReportService : IReportService
{
    private readonly IPlatformOps _ops;

    public LocalJsonReportService(IPlatformOps ops)
    {
        _ops = ops;
    }

    /// <remarks>`%LOCALAPPDATA%` / `~/Library/Application Support` 皆為各平台的使用者本機資料位置。</remarks>
    public string DirectoryPath => _ops.Platform == OsPlatform.Windows
        ? _ops.HomePath("AppData", "Local", "mirorio", "reports")
        : _ops.HomePath("Library", "Application Support", "mirorio", "reports");

    public async Task<ReportOutcome> SubmitAsync(SetupReport report, CancellationToken ct = default)
    {
        // The file name uses the first 12 characters of MachineId, so the same machine always
        // targets the same path. A MachineId shorter than 12 characters makes this slice throw
        // outside the try.
        var path = $"{DirectoryPath}/setup-report-{report.MachineId[..12]}.json";
        try
        {
            await _ops.WriteAllTextAsync(path, report.ToJson(), ct);
            return new ReportOutcome(true, $"已存到 {path}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IOException and UnauthorizedAccessException become Delivered false; any other
            // exception propagates to the caller.
            return new ReportOutcome(false, "無法寫入報告檔案：" + exception.Message);
        }
    }
}
