/*
 * Talks to OpenRouter over the injected HttpClient for two jobs: checking whether an API key is
 * accepted, and trading an OAuth code plus its PKCE verifier for a new key. Both methods turn
 * network errors and client timeouts into result records with a short code or a user-facing
 * message. Cancellation requested through the caller's token is not caught and still propagates.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace MiroRio.Core.Api;

/// <summary>
/// ErrorCode is null on success; otherwise it holds the HTTP status as text, or "network" or
/// "timeout".
/// </summary>
public sealed record KeyValidation(bool IsValid, string? ErrorCode = null, string Detail = "");
public sealed record OAuthExchangeResult(bool Success, string? Key, string? Detail = null);

public sealed class OpenRouterApi : IOpenRouterApi
{
    private readonly HttpClient _http;

    public OpenRouterApi(HttpClient http) => _http = http;

    public async Task<KeyValidation> ValidateKeyAsync(string apiKey, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://openrouter.ai/api/v1/key");
        // The key goes out as a bearer token, and any success status from this endpoint counts as
        // a valid key.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

        try
        {
            using var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
                return new KeyValidation(true);

            // 401 and 403 both report code "401", and 429 means the key works but the daily limit
            // is used up. Any other status, for example 500, gives code "500" and a message
            // containing 500.
            return response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden =>
                    new KeyValidation(false, "401", "OpenRouter 不接受這個金鑰，請確認有完整複製。"),
                System.Net.HttpStatusCode.TooManyRequests =>
                    new KeyValidation(false, "429", "金鑰有效，但已達今日額度上限。"),
                _ => new KeyValidation(false, ((int)response.StatusCode).ToString(), $"OpenRouter 回應 {(int)response.StatusCode}。"),
            };
        }
        catch (HttpRequestException e)
        {
            return new KeyValidation(false, "network", "無法連線到 OpenRouter：" + e.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new KeyValidation(false, "timeout", "連線 OpenRouter 逾時。");
        }
    }

    public async Task<OAuthExchangeResult> ExchangeCodeAsync(string code, string codeVerifier, CancellationToken ct = default)
    {
        try
        {
            // The method is fixed to S256, matching how OpenRouterOAuth derives the challenge from
            // the verifier.
            using var response = await _http.PostAsJsonAsync(
                "https://openrouter.ai/api/v1/auth/keys",
                new ExchangeRequest(code, codeVerifier, "S256"),
                ct);
            if (!response.IsSuccessStatusCode)
                return new OAuthExchangeResult(false, null, $"OpenRouter 回應 {(int)response.StatusCode}，請重新嘗試申請。");

            var body = await response.Content.ReadFromJsonAsync<ExchangeResponse>(ct);
            // A null body, a missing key or a blank key all count as failure.
            return string.IsNullOrWhiteSpace(body?.Key)
                ? new OAuthExchangeResult(false, null, "OpenRouter 沒有回傳金鑰。")
                : new OAuthExchangeResult(true, body.Key);
        }
        catch (HttpRequestException e) { return new OAuthExchangeResult(false, null, "無法連線到 OpenRouter：" + e.Message); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return new OAuthExchangeResult(false, null, "連線 OpenRouter 逾時。"); }
    }

    /// <summary>
    /// JsonPropertyName supplies the snake_case field names the endpoint expects.
    /// </summary>
    private sealed record ExchangeRequest(
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("code_verifier")] string CodeVerifier,
        [property: JsonPropertyName("code_challenge_method")] string CodeChallengeMethod);

    private sealed record ExchangeResponse([property: JsonPropertyName("key")] string? Key);
}
