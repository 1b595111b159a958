namespace MiroRio.Core.Api;
/// <summary>Platform-abstracted holder of one opaque blob keyed by a single
/// string. Callers treat the blob as opaque —
/// historically the bare token, now the stored-session JSON.</summary>
public interface ITokenStore
{
    /// <summary>Returns the stored blob, or <c>null</c> when none is stored or the store lost
    /// it between enumerate and read (benign TOCTOU, not an error).</summary>
    Task<string?> LoadAsync(CancellationToken ct = default);

    /// <summary>Writes <paramref name="token"/>, replacing any existing value.</summary>
    Task SaveAsync(string token, CancellationToken ct = default);

    /// <summary>Removes the stored blob; a no-op when nothing is stored.</summary>
    Task ClearAsync(CancellationToken ct = default);
}
