/*
 * Runs one real one-sentence prompt through the claude CLI to prove that the key and endpoint
 * work, and remembers a success so that later runs do not spend quota again. Both DetectAsync and
 * ExecuteAsync take the key from the context first, then from the user's auth-token environment
 * variable. Detection reports Ok only when a cache file exists whose stored SHA-256 hash matches
 * the current trimmed key, so a new key makes the old cache count as untested. Execution
 * classifies failures into explained messages and caches only a non-empty reply. Both cache
 * helpers swallow every exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup.Steps;

/// <summary>
/// Serialized as JSON with web defaults. KeyHash is the uppercase hex SHA-256 of the trimmed key.
/// Reply is the summarized CLI output, and DetectAsync shows it again as the Ok message.
/// </summary>
public sealed record ConnectivityCache(string KeyHash, string Reply, DateTimeOffset TestedAt);

/// <summary>
/// 一句話連線測試。這是整個安裝流程唯一會真正呼叫 API、真正花掉免費額度的步驟。
/// 成功結果快取在使用者家目錄，重跑不會再扣額度；金鑰變了，快取就自動作廢。
/// </summary>
public sealed class ConnectivityStep : ISetupStep
{
    private const string Prompt = "請用繁體中文回覆一句話證明連線成功";

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so the file written by
    /// SaveCacheAsync reads back into the same record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string Id => StepIds.Connectivity;

    // 關鍵：PlannedCommands 不能含原始金鑰。
    public IReadOnlyList<string> PlannedCommands(StepContext context)
        => [$"claude -p \"{Prompt}\""];

    public async Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct)
    {
        // DetectAsync 絕不能因為「還沒輸入金鑰」而噴例外 —— 這個狀態本來就合法。
        var key = context.OpenRouterKey
                  ?? await context.Ops.GetUserEnvironmentVariableAsync(AnthropicEnvironment.AuthToken, ct);

        if (!string.IsNullOrWhiteSpace(key))
        {
            var cache = await TryReadCacheAsync(context, ct);
            // An ordinal comparison of two hex strings. A cache left over from a different key
            // falls through to NeedsUserAction, as a missing or unreadable cache does.
            if (cache is not null && string.Equals(cache.KeyHash, HashKey(key), StringComparison.Ordinal))
            {
                return new StepOutcome(StepState.Ok, cache.Reply);
            }
        }

        return new StepOutcome(StepState.NeedsUserAction, "尚未測試。執行會實際呼叫一次 API，用掉當日 1 次額度。");
    }

    public async Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string> log, CancellationToken ct)
    {
        var key = context.OpenRouterKey
                  ?? await context.Ops.GetUserEnvironmentVariableAsync(AnthropicEnvironment.AuthToken, ct);

        if (string.IsNullOrWhiteSpace(key))
        {
            return new StepOutcome(StepState.NeedsUserAction, "需要先完成「環境變數」這一步。");
        }

        // The echoed command holds only the fixed prompt; the key travels solely in the process
        // environment built by BuildAll.
        log.Report($"執行：claude -p \"{Prompt}\"");

        // -p 是非互動單次模式，不吃 stdin，所以這是少數真的可以直接跑的互動式指令。
        var result = await context.Ops.RunAsync(
            "claude",
            ["-p", Prompt],
            AnthropicEnvironment.BuildAll(key.Trim()),
            log,
            ct);

        var errorCode = ToolOutput.Classify(result);
        // A zero exit code is not enough, because Classify can still recognise an error in the
        // output. Either case becomes Failed, and nothing is cached.
        if (!result.Success || errorCode is not null)
        {
            return new StepOutcome(StepState.Failed, Explain(errorCode, result), ErrorCode: errorCode);
        }

        var reply = ToolOutput.Summarize(result.StandardOutput);
        // A successful run whose summarized stdout is empty fails with code "empty-reply". The
        // cache stays untouched, so the next detection still asks for a test.
        if (reply.Length == 0)
        {
            return new StepOutcome(StepState.Failed, "指令成功但沒有任何回覆。", ErrorCode: "empty-reply");
        }

        log.Report($"回覆：{reply}");
        // HashKey trims its input, so " sk-abc " and "sk-abc" produce the same hash. This keeps
        // the cache valid however the key was pasted.
        await SaveCacheAsync(context, new ConnectivityCache(HashKey(key), reply, DateTimeOffset.Now), ct);
        return new StepOutcome(StepState.Ok, reply);
    }

    // ---- 快取（放在家目錄，每個人的機器各自保存一份，不是 repo 內的假資料）----

    private static string CachePath(StepContext context)
        => context.Ops.HomePath(".pelnolin", "connectivity_test.json");

    private static async Task<ConnectivityCache?> TryReadCacheAsync(StepContext context, CancellationToken ct)
    {
        try
        {
            var path = CachePath(context);
            if (!context.Ops.FileExists(path))
            {
                return null;
            }

            var json = await context.Ops.ReadAllTextAsync(path, ct);
            return JsonSerializer.Deserialize<ConnectivityCache>(json, JsonOptions);
        }
        catch
        {
            return null; // 快取壞掉不是致命問題，下次直接重測。
        }
    }

    private static async Task SaveCacheAsync(StepContext context, ConnectivityCache cache, CancellationToken ct)
    {
        try
        {
            var path = CachePath(context);
            var json = JsonSerializer.Serialize(cache, JsonOptions);
            await context.Ops.WriteAllTextAsync(path, json, ct);
        }
        catch
        {
            // 寫不出快取只代表「下次要再測一次」，不影響本次已經成功的結果。
        }
    }

    /// <summary>快取只比對雜湊，金鑰本身從不落地。</summary>
    private static string HashKey(string key)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.Trim())));

    /// <summary>
    /// Known codes map to fixed hints. Any other code, and a null code from a failed run with no
    /// recognised pattern, falls back to a summary of the combined output.
    /// </summary>
    private static string Explain(string? errorCode, ProcessResult result) => errorCode switch
    {
        ToolOutput.CommandNotFound => "找不到 claude 指令，請先完成「Claude Code CLI」這一步。",
        ToolOutput.Unauthorized => "金鑰被拒絕，請確認 OpenRouter 金鑰完整複製且尚未刪除。",
        ToolOutput.RateLimited => "已達今日免費額度上限，請明天再試。環境設定本身沒有問題。",
        ToolOutput.NotFound => "找不到端點或模型。請確認 ANTHROPIC_BASE_URL 是 https://openrouter.ai/api（結尾不要加 /v1）。",
        ToolOutput.WrongProvider => "Claude Code 連到了 Anthropic 而不是 OpenRouter，表示 ANTHROPIC_BASE_URL 沒有生效。",
        _ => ToolOutput.Summarize(result.CombinedOutput),
    };
}
