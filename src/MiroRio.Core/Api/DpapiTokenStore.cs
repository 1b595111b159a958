using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using MiroRio.Core.Platform;

namespace MiroRio.Core.Api;

/// <summary>
/// The Windows DPAPI implementation of <see cref="ITokenStore"/>, persisted through the
/// platform abstraction so the path and file I/O are portable.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore
{
    private readonly IPlatformOps _ops;

    /// <summary>
    /// Binds the store to the platform operations used to read and write the protected token.
    /// </summary>
    public DpapiTokenStore(IPlatformOps ops)
    {
        _ops = ops;
    }

    /// <summary>
    /// This path is built again on every access, from the home directory supplied by the platform
    /// ops.
    /// </summary>
    private string TokenPath => _ops.HomePath("AppData", "Local", "mirorio", "token.bin");

    // Application-specific entropy. Raises the bar for opportunistic
    // `CurrentUser` decrypt attempts by code running in the same account —
    // a blob protected with this entropy cannot be decrypted without it.
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("mirorio/api-token/v1");

    /// <inheritdoc />
    public async Task<string?> LoadAsync(CancellationToken ct = default)
    {
        if (!_ops.FileExists(TokenPath)) return null;
        var b64 = (await _ops.ReadAllTextAsync(TokenPath, ct)).Trim();
        // A file left empty by ClearAsync reads as having no token, so clearing never needs a
        // delete.
        if (b64.Length == 0) return null;
        byte[] protectedBytes;
        // Text that is not valid base64 is treated as having no token, rather than throwing.
        try { protectedBytes = Convert.FromBase64String(b64); }
        catch (FormatException) { return null; }
        try
        {
            // With CurrentUser scope, a blob written under another Windows account, or with
            // different entropy, fails to unprotect and so loads as null.
            var plain = ProtectedData.Unprotect(
                protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (
            ex is CryptographicException or FormatException) { return null; }
    }

    /// <inheritdoc />
    public async Task SaveAsync(string token, CancellationToken ct = default)
    {
        var plain = Encoding.UTF8.GetBytes(token);
        var protectedBytes = ProtectedData.Protect(
            plain, Entropy, DataProtectionScope.CurrentUser);
        // The encrypted bytes are stored as base64 because the platform ops write text.
        await _ops.WriteAllTextAsync(
            TokenPath, Convert.ToBase64String(protectedBytes), ct);
    }

    /// <inheritdoc />
    public Task ClearAsync(CancellationToken ct = default) =>
        _ops.WriteAllTextAsync(TokenPath, "", ct);
}
