using System;
using System.Threading;
using System.Threading.Tasks;

using MiroRio.Core.Api;
using MiroRio.Views;

using Avalonia.Controls;

namespace MiroRio.Services;

/// <summary>
/// WebView-based admin login: no native username/password form — opens the authorize page
/// in LoginWebViewWindow, which captures the resulting session.
/// Session stored via ITokenStore and restored on startup via TryRestoreAsync.
/// </summary>
public sealed class WebViewAuthService : IAuthService
{
    private readonly ClubApiClient _api;
    private readonly ITokenStore _tokens;
    private readonly Func<Window?> _ownerProvider;

    public WebViewAuthService(ClubApiClient api, ITokenStore tokens, Func<Window?> ownerProvider)
    {
        _api = api;
        _tokens = tokens;
        _ownerProvider = ownerProvider;
    }

    public AuthSession? Current { get; private set; }

    public async Task<AuthSession?> TryRestoreAsync(CancellationToken ct = default)
    {
        // If nothing can be restored, return null and leave the store untouched.
        var session = StoredSession.Deserialize(await _tokens.LoadAsync(ct));
        if (session is null)
            return null;

        // Network / probe failures propagate to the caller; only an invalid token clears the store.
        if (!await _api.IsTokenValidAsync(session.Token, ct))
        {
            await _tokens.ClearAsync(ct);
            return null;
        }

        // Current and the bearer token are set only after the token has been validated.
        Current = session;
        _api.BearerToken = session.Token;
        return session;
    }

    public async Task<AuthSession?> SignInAsync(CancellationToken ct = default)
    {
        var owner = _ownerProvider();
        // Throws instead of returning null, so a missing owner is not mistaken for a cancelled
        // login.
        if (owner is null)
            throw new InvalidOperationException("No owner window available for the login dialog.");

        var loginUrl = PelnolinAuth.BuildAuthorizeUri(_api.BaseAddress);
        var window = new LoginWebViewWindow(loginUrl);
        await window.ShowDialog(owner);

        var session = window.Result;
        // A closed window with no session leaves the previous Current and token as they were.
        if (session is null)
            return null;

        // The session is active in memory before it is saved; if SaveAsync fails, this run stays
        // signed in but nothing is persisted.
        Current = session;
        _api.BearerToken = session.Token;
        await _tokens.SaveAsync(StoredSession.Serialize(session), ct);
        return session;
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // In-memory state is cleared first, so a failed ClearAsync still leaves this run signed
        // out.
        Current = null;
        _api.BearerToken = null;
        await _tokens.ClearAsync(ct);
    }
}
