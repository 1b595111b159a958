/*
 * Posts a setup report as JSON with a bearer token and turns each status code and transport
 * problem into a ReportOutcome instead of throwing. A missing token returns early without sending
 * any request. Success, 409, auth errors, 404 and other codes each get their own message. Only 409
 * sets ConfigurationChanged, which tells callers that detection must be rerun.
 */
using System.Net.Http.Headers;
using System.Text;
using MiroRio.Core.Api;

namespace MiroRio.Core.Reporting;

/// <summary>
/// <see cref="IReportService"/> 的真實實作：`POST /api/client/setup-report`，帶 Bearer club token
/// （與 heartbeat 同一把）。
/// </summary>
/// <remarks>
/// Bearer token 由登入流程持有，這個 service 透過 tokenProvider 取得而非自行重登。
/// </remarks>
public sealed class HttpReportService : IReportService
{
    public const string Path = "/api/client/setup-report";

    private readonly HttpClient _http;
    private readonly ClubApiOptions _options;
    private readonly Func<string?> _tokenProvider;

    public HttpReportService(HttpClient http, ClubApiOptions options, Func<string?> tokenProvider)
    {
        _http = http;
        _options = options;
        _tokenProvider = tokenProvider;
    }

    public async Task<ReportOutcome> SubmitAsync(SetupReport report, CancellationToken ct = default)
    {
        // The token is read on each submit, so a login or logout between submits takes effect
        // without rebuilding this service.
        var token = _tokenProvider();
        if (string.IsNullOrWhiteSpace(token))
        {
            return new ReportOutcome(false, "尚未登入，無法回報。");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_options.BaseAddress, Path));
        request.Content = new StringContent(report.ToJson(), Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // 各狀態碼代表不同的事，不可折疊成「回報失敗」。409 表示活動的行前設定已更新，
        // 需要重新檢測後再回報。
        try
        {
            using var response = await _http.SendAsync(request, ct);

            if (response.IsSuccessStatusCode)
            {
                return new ReportOutcome(true, "已回報給助教。");
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                return new ReportOutcome(
                    false,
                    "活動的行前設定已更新，請重新進入設定頁重新檢測。",
                    ConfigurationChanged: true);
            }

            // Example: a 500 response falls into the default arm and yields a detail that ends
            // with (HTTP 500).
            var detail = response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => "登入已失效，請重新登入後再回報。",
                System.Net.HttpStatusCode.NotFound => "後端還沒開放回報端點。",
                _ => $"回報失敗（HTTP {(int)response.StatusCode}）。",
            };
            return new ReportOutcome(false, detail);
        }
        catch (HttpRequestException exception)
        {
            // The exception message is kept in Detail. Because Delivered is false, a
            // FallbackReportService wrapping this service then tries its fallback.
            return new ReportOutcome(false, "無法連線後端：" + exception.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only an HttpClient timeout maps to this message. Cancellation requested through ct
            // is left uncaught and propagates.
            return new ReportOutcome(false, "回報逾時。");
        }
    }
}
