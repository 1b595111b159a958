/*
 * Sends a heartbeat POST that carries the machine id, the client version and an optional event id.
 * It is authorised with a bearer token, which is read from the token provider on every call. The
 * machine id is collected once and then cached in a field for later calls. A missing token,
 * unavailable machine info, transport errors, timeouts and non-success status codes each yield
 * false. Cancellation through the caller's own token is rethrown rather than turned into false.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MiroRio.Core.Api;
using MiroRio.Core.Diagnostics;

namespace MiroRio.Core.Reporting;

/// <summary>
/// <see cref="IHeartbeatService"/> 的真實實作：`POST /api/client/heartbeat`
/// 帶 Bearer club token（與設定回報同一把 token）。任何失敗一律靜音回 false。
/// </summary>
public sealed class HttpHeartbeatService : IHeartbeatService
{
    public const string Path = "/api/client/heartbeat";

    private readonly HttpClient _http;
    private readonly ClubApiOptions _options;
    private readonly Func<string?> _tokenProvider;
    private readonly IMachineInfoProvider _machineInfo;
    private readonly string _clientVersion;
    private readonly Func<int?>? _eventIdProvider;

    /// <summary>machine_id 不隨頁面切換改變，計算一次後重用。</summary>
    private string? _machineId;

    public HttpHeartbeatService(HttpClient http, ClubApiOptions options, Func<string?> tokenProvider,
        IMachineInfoProvider machineInfo, string clientVersion, Func<int?>? eventIdProvider = null)
    {
        _http = http;
        _options = options;
        _tokenProvider = tokenProvider;
        _machineInfo = machineInfo;
        _clientVersion = clientVersion;
        _eventIdProvider = eventIdProvider;
    }

    public async Task<bool> SendAsync(CancellationToken ct = default)
    {
        // 沒有 club token 就不送
        var token = _tokenProvider();
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        string machineId;
        try
        {
            // The cache is filled only after CollectAsync succeeds. If CollectAsync throws,
            // _machineId stays null and the next call collects again.
            machineId = _machineId ?? (_machineId = (await _machineInfo.CollectAsync(ct)).MachineId);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return false; // 機器資訊拿不到就不送（heartbeat 不送假的 machine_id）
        }

        // event_id is serialised as null when no provider was given or when the provider returns
        // null.
        var body = JsonSerializer.Serialize(
            new { machine_id = machineId, client_version = _clientVersion, event_id = _eventIdProvider?.Invoke() });

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_options.BaseAddress, Path));
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            using var response = await _http.SendAsync(request, ct);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException while ct is not cancelled comes from the HttpClient timeout,
            // so it counts as a failed beat. When ct itself was cancelled, this filter does not
            // match and the exception propagates.
            return false;
        }
    }
}
