/*
 * Keeps the token only in a field of this instance, so nothing persists once the object is gone;
 * clearing sets it back to null.
 */
namespace MiroRio.Core.Api;

public sealed class InMemoryTokenStore : ITokenStore
{
    private string? _token;
    public Task<string?> LoadAsync(CancellationToken ct = default) => Task.FromResult(_token);
    public Task SaveAsync(string token, CancellationToken ct = default) { _token = token; return Task.CompletedTask; }
    public Task ClearAsync(CancellationToken ct = default) { _token = null; return Task.CompletedTask; }
}
