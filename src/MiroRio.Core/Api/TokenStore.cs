using MiroRio.Core.Platform;
namespace MiroRio.Core.Api;
/// <summary>Factory toggling platform credential stores: DPAPI
/// on Windows, Keychain on macOS; other platforms are unsupported (MiroRio is Windows + macOS only).</summary>
public static class TokenStore
{
    /// <summary>Picks the store for the current OS.</summary>
    /// <exception cref="PlatformNotSupportedException">No implementation
    /// exists for the current platform.</exception>
    public static ITokenStore Create(IPlatformOps ops)
    {
        // Only one of these checks can be true; any other OS throws here when the store is
        // created, not on the first load or save.
        if (OperatingSystem.IsWindows()) return new DpapiTokenStore(ops);
        if (OperatingSystem.IsMacOS()) return new KeychainTokenStore(ops);
        throw new PlatformNotSupportedException("No credential store implementation for this platform.");
    }
}
