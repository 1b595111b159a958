/*
 * BuildAuthorizeRequest runs first, and the caller must keep its verifier until the browser
 * returns to the custom scheme. TryParseCode then pulls the code out of that callback, and
 * OpenRouterApi.ExchangeCodeAsync pairs it with the kept verifier.
 */
using System.Security.Cryptography;
using System.Text;

namespace MiroRio.Core.Api;

/// <summary>
/// OpenRouter 自家的 OAuth（PKCE，S256）。
/// 依 https://openrouter.ai/docs/guides/overview/auth/oauth 實作：
/// 建 verifier 與對應的 SHA-256 challenge、開登入網址、接住 code 再換金鑰。
/// </summary>
public static class OpenRouterOAuth
{
    /// <summary>
    /// IsCallback compares only this scheme, so the host and path of the incoming URI do not
    /// matter.
    /// </summary>
    public const string CallbackScheme = "pelnolin-openrouter";
    public static Uri RedirectUri { get; } = new("pelnolin-openrouter://callback");

    /// <summary>開瀏覽器用的資料：登入網址與之後換 key 要用的 verifier。</summary>
    public sealed record AuthorizeRequest(Uri AuthorizeUri, string CodeVerifier);

    public static AuthorizeRequest BuildAuthorizeRequest()
    {
        var verifier = GenerateCodeVerifier();
        var challenge = ComputeCodeChallenge(verifier);
        var uri = new Uri(
            "https://openrouter.ai/auth?callback_url=" + Uri.EscapeDataString(RedirectUri.ToString()) +
            "&code_challenge=" + Uri.EscapeDataString(challenge) +
            "&code_challenge_method=S256");
        return new AuthorizeRequest(uri, verifier);
    }

    public static bool IsCallback(Uri uri) =>
        uri.Scheme.Equals(CallbackScheme, StringComparison.OrdinalIgnoreCase);

    public static string? TryParseCode(Uri uri)
    {
        if (!IsCallback(uri)) return null;
        var query = UriQuery.Parse(uri);
        // A missing or blank code yields null, just like a non-callback URI.
        return query.TryGetValue("code", out var code) && !string.IsNullOrWhiteSpace(code) ? code : null;
    }

    // RFC 7636 的 base64url：Base64 後拿掉結尾的 =，再把 +/ 換成 -_
    internal static string GenerateCodeVerifier()
        => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The challenge is hashed from the verifier's text characters, not from the original random
    /// bytes.
    /// </summary>
    internal static string ComputeCodeChallenge(string verifier)
        => Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Base64 of 32 bytes is 44 characters ending in one =. The verifier and the SHA-256 challenge
    /// both have 32 bytes, so each comes out at 43 characters.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
