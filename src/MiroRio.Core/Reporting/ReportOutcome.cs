namespace MiroRio.Core.Reporting;

/// <summary>
/// 一次回報提交的結果。
/// </summary>
public sealed record ReportOutcome(bool Delivered, string Detail, bool ConfigurationChanged = false);
