/*
 * Stores the token as a generic password in the macOS keychain by running the `security` command
 * through IPlatformOps. Load, save and clear all use the same fixed service and account names, so
 * they always address one entry.
 */
using MiroRio.Core.Platform;

namespace MiroRio.Core.Api;

public sealed class KeychainTokenStore : ITokenStore
{
    private readonly IPlatformOps _ops;
    private const string Service = "mirorio";
    private const string Account = "api-token";

    public KeychainTokenStore(IPlatformOps ops) => _ops = ops;

    public async Task<string?> LoadAsync(CancellationToken ct = default)
    {
        // With -w the command prints only the stored password, which is trimmed here.
        var result = await _ops.RunAsync("security", ["find-generic-password", "-s", Service, "-a", Account, "-w"], ct: ct);
        if (!result.Success) return null;
        var t = result.StandardOutput.Trim();
        // Empty output counts as no token, the same as a failed lookup.
        return t.Length == 0 ? null : t;
    }

    public async Task SaveAsync(string token, CancellationToken ct = default)
    {
        // -U lets this update an existing entry instead of failing on a duplicate.
        var result = await _ops.RunAsync("security", ["add-generic-password", "-s", Service, "-a", Account, "-w", token, "-U"], ct: ct);
        if (!result.Success) throw new InvalidOperationException("無法將登入資訊存入鑰匙圈：" + result.CombinedOutput.Trim());
    }

    /// <summary>
    /// The command result is not checked, so clearing when no entry exists raises nothing.
    /// </summary>
    public async Task ClearAsync(CancellationToken ct = default) =>
        await _ops.RunAsync("security", ["delete-generic-password", "-s", Service, "-a", Account], ct: ct);
}
