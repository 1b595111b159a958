namespace MiroRio.Core.Api;
/// <summary>The OAuth surface of the API contract: PKCE, the loopback
/// listener, and the exchange wrapper. Platform divergence lives entirely
/// below the ITokenStore interface.</summary>
public interface IAuthService
{
    /// <summary>Cached session after a successful sign-in or restore.</summary>
    AuthSession? Current { get; }

    /// <summary>Restore from ITokenStore and confirm via the token-exchange
    /// validation probe: a stored token is only proven
    /// once it returns 200 — corruption → stored-token-corrupt (caller
    /// clears and re-auths), revocation/expiry (401/403) → session expired,
    /// offline → preserve the token and retry.</summary>
    Task<AuthSession?> TryRestoreAsync(CancellationToken ct = default);

    /// <summary>Full PKCE + loopback sign-in.</summary>
    Task<AuthSession> SignInAsync(CancellationToken ct = default);

    /// <summary>Clears the token and the cached session.</summary>
    Task SignOutAsync(CancellationToken ct = default);
}
