using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using Velopack;
using Velopack.Sources;

namespace MiroRio.Services;

/// <summary>
/// Update checks against the per-RID feed. Failures end up in the returned status or are swallowed,
/// so a missing feed never stops startup.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    // RID detected from host OS + architecture:
    //   macOS → osx-x64 / osx-arm64 (by OS architecture)
    //   otherwise → win-x64 / win-arm64 (by process architecture)
    private static readonly string Rid =
        OperatingSystem.IsMacOS()
            ? RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64"
            : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";

    // Channel used for the releases.<channel>.json manifest name.
    //   win-x64 → "win"
    //   win-arm64 / osx-* → same as the RID
    private static readonly string Channel = Rid == "win-x64" ? "win" : Rid;

    private const string FeedRoot = "https://downloads.example/mirorio/releases/";

    // Per-RID feed directory holding releases.<channel>.json.
    public static readonly string FeedUrl = FeedRoot + Rid + "/";

    private readonly HttpClient _http;

    /// <summary>
    /// A new manager is built for every call; no options are passed.
    /// </summary>
    private static UpdateManager CreateManager() =>
        new(new SimpleWebSource(FeedUrl), null, null);

    public VelopackUpdateService(HttpClient? http = null)
    {
        // The 5-second timeout applies only to the default client; an injected client keeps its
        // own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }

    public async Task CheckAndApplyUpdatesAsync()
    {
        try
        {
            var mgr = CreateManager();
            if (!mgr.IsInstalled) return; // Debug / non-install scenario, skip

            var newVersion = await mgr.CheckForUpdatesAsync();
            if (newVersion != null)
            {
                await mgr.DownloadUpdatesAsync(newVersion);
                // This restarts the app to apply the update, so treat it as the last step.
                mgr.ApplyUpdatesAndRestart(newVersion);
            }
        }
        catch
        {
            // No network / feed inaccessible: not a blocker for boot or operation
        }
    }

    public async Task<UpdateCheckResult> CheckApiConnectionAsync(string? apiBaseUrl = null)
    {
        var currentVer = typeof(VelopackUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.4.5";
        try
        {
            // An explicit apiBaseUrl replaces the feed root. The trailing slash is trimmed, so on
            // win-x64 the request goes to ".../win-x64/releases.win.json".
            var baseUrl = apiBaseUrl ?? FeedUrl;
            // Fetch the channel manifest to confirm reachability and read the listed versions.
            var response = await _http.GetFromJsonAsync<FeedResponse>(
                $"{baseUrl.TrimEnd('/')}/releases.{Channel}.json");

            // Highest version listed in the feed.
            var latestVer = response?.Assets
                ?.Select(a => Version.TryParse(a.Version, out var v) ? v : null)
                .Where(v => v != null)
                .Max()?.ToString(3);

            // Max returns null when the manifest has no Assets or no parseable versions. That
            // counts as not connected even though the request succeeded.
            if (latestVer != null)
            {
                // Both sides are 3-field strings, so feed 1.2.3 against current 1.2.3 is equal and
                // no update is reported.
                var hasUpdate = Version.TryParse(latestVer, out var v1) && Version.TryParse(currentVer, out var v2) && v1 > v2;
                return new UpdateCheckResult(true, $"自動更新服務：連線正常 (最新版本：v{latestVer})", latestVer, currentVer, hasUpdate, DateTimeOffset.Now);
            }

            return new UpdateCheckResult(false, "自動更新服務：回應狀態異常", null, currentVer, false, DateTimeOffset.Now);
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(false, $"自動更新服務：連線失敗 ({ex.Message})", null, currentVer, false, DateTimeOffset.Now);
        }
    }

    // Manual update check: installed Velopack manager first, then the feed manifest.
    public async Task<UpdateCheckResult> CheckForUpdatesManualAsync(string? apiBaseUrl = null)
    {
        var currentVer = typeof(VelopackUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.4.5";
        try
        {
            var mgr = CreateManager();
            // When not installed, the check goes straight to the feed manifest.
            if (mgr.IsInstalled)
            {
                var newVersion = await mgr.CheckForUpdatesAsync();
                if (newVersion != null)
                {
                    return new UpdateCheckResult(true,
                        $"發現新版本 v{newVersion.TargetFullRelease.Version}！正在下載升級檔…",
                        newVersion.TargetFullRelease.Version.ToString(),
                        currentVer, true, DateTimeOffset.Now);
                }
            }
        }
        catch
        {
            // Feed unreachable / not installed: fall back to reading the feed manifest
        }

        // Reached when not installed, when the manager found no newer release, or when it threw.
        var apiResult = await CheckApiConnectionAsync(apiBaseUrl);
        if (apiResult.IsConnected)
        {
            var latestVer = apiResult.LatestVersion ?? currentVer;
            var hasUpdate = Version.TryParse(latestVer, out var v1) && Version.TryParse(currentVer, out var v2) && v1 > v2;
            // Replaces the connection text with a message about the update.
            return new UpdateCheckResult(true,
                hasUpdate ? $"發現新版本 v{latestVer}！(目前版本：v{currentVer})" : $"目前已是最新版本 (v{currentVer})",
                latestVer, currentVer, hasUpdate, DateTimeOffset.Now);
        }

        // A failed check is returned unchanged with its error text.
        return apiResult;
    }

    /// <summary>
    /// Velopack releases.&lt;channel&gt;.json structure (only Assets fields used).
    /// </summary>
    private sealed class FeedResponse
    {
        [JsonPropertyName("Assets")]
        public FeedAsset[]? Assets { get; set; }
    }

    private sealed class FeedAsset
    {
        [JsonPropertyName("Version")]
        public string? Version { get; set; }
    }
}
