namespace MiroRio.Core.Api;
/// <summary>OpenRouter key helpers. Both methods are network-only.</summary>
public interface IOpenRouterApi
{
    /// <summary>Validate a key with no model inference: GET /key with the
    /// key as a Bearer token.</summary>
    Task<KeyValidation> ValidateKeyAsync(string apiKey, CancellationToken ct = default);

    /// <summary>Server-side PKCE code->key exchange.</summary>
    Task<OAuthExchangeResult> ExchangeCodeAsync(string code, string codeVerifier, CancellationToken ct = default);
}
