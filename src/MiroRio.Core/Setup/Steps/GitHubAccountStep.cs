/*
 * Tracks whether the user has a usable GitHub account; it runs no commands of its own. DetectAsync
 * first accepts a username already in the context, set by GitStep after a successful SSH login.
 * Next it accepts a JSON cache under the home directory that MarkCompletedAsync writes, and
 * otherwise it asks the user to act. ExecuteAsync only re-detects. A username read from the cache
 * is copied back into the context for downstream steps.
 */
using System.Text.Json;
using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup.Steps;

/// <summary>
/// IsCompleted true with a null Username means completion was confirmed without a known account
/// name.
/// </summary>
public sealed record GitHubAccountCache(bool IsCompleted, string? Username, DateTimeOffset CompletedAt);

public sealed class GitHubAccountStep : ISetupStep
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string Id => StepIds.GitHubAccount;

    public IReadOnlyList<string> PlannedCommands(StepContext context) => Array.Empty<string>();

    public async Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct)
    {
        // 如果已經從上一個步驟取得了帳號名稱，直接確認
        var username = context.GitHubUsername;
        if (username is not null)
        {
            return new StepOutcome(StepState.Ok, "已確認 GitHub 帳號：" + username);
        }

        var cache = await TryReadCacheAsync(context, ct);
        // Comparing with true covers both a null cache and a stored false flag.
        if (cache?.IsCompleted == true)
        {
            if (!string.IsNullOrWhiteSpace(cache.Username))
            {
                context.GitHubUsername = cache.Username;
                return new StepOutcome(StepState.Ok, "已確認 GitHub 帳號：" + cache.Username);
            }
            
            // Completion without a name still counts as Ok but leaves context.GitHubUsername null.
            return new StepOutcome(StepState.Ok, "已手動確認完成 GitHub 帳號申請與驗證。");
        }

        return new StepOutcome(
            StepState.NeedsUserAction,
            "請完成 GitHub 註冊與 Email 驗證；帳號會在「Git 與 SSH 金鑰」連線成功後自動確認。");
    }

    public Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string> log, CancellationToken ct)
        => DetectAsync(context, ct);

    /// <summary>在「Git 與 SSH 金鑰」連線成功後呼叫，將真實或手動確認狀態持久化。</summary>
    public static async Task MarkCompletedAsync(StepContext context, string? username = null, CancellationToken ct = default)
    {
        try
        {
            // 如果有傳入真實帳號，更新到 context 供下游步驟使用
            if (!string.IsNullOrWhiteSpace(username))
            {
                // A blank name leaves the context unchanged but is still written to the cache. A
                // later DetectAsync then treats that cache as a manual confirmation.
                context.GitHubUsername = username;
            }

            var path = CachePath(context);
            var cache = new GitHubAccountCache(true, username, DateTimeOffset.Now);
            var json = JsonSerializer.Serialize(cache, JsonOptions);
            // Every exception is swallowed, including cancellation, so callers never fail because
            // of this call.
            await context.Ops.WriteAllTextAsync(path, json, ct);
        }
        catch
        {
            // 無法寫快取不影響當下執行
        }
    }

    // ---- 快取（放在家目錄，每個人的機器各自保存一份）----

    private static string CachePath(StepContext context)
        => context.Ops.HomePath(".pelnolin", "github_account.json");

    private static async Task<GitHubAccountCache?> TryReadCacheAsync(StepContext context, CancellationToken ct)
    {
        try
        {
            var path = CachePath(context);
            if (!context.Ops.FileExists(path))
            {
                return null;
            }

            var json = await context.Ops.ReadAllTextAsync(path, ct);
            return JsonSerializer.Deserialize<GitHubAccountCache>(json, JsonOptions);
        }
        catch
        {
            return null; // 快取壞掉不是致命問題，下次直接重測/重驗證。
        }
    }
}
