/*
 * Makes sure the user environment holds the expected base URL, auth token and model variables.
 * PlannedCommands previews the writes with the key masked: user-scope PowerShell calls on Windows,
 * and export lines for a managed ~/.zshrc block elsewhere. ExecuteAsync writes all three through
 * the platform ops and then re-runs DetectAsync to verify them. Any non-Ok verification is turned
 * into Failed. A successful detection also fills context.OpenRouterKey from the environment when
 * the context lacks it, so later steps can use that key.
 */
using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup.Steps;

/// <summary>
/// 設定 Anthropic 相容端點。日後換底層 CLI 時，只改這裡的三個變數。
/// </summary>
public sealed class EnvVarStep : ISetupStep
{
    public string Id => StepIds.EnvVars;

    public IReadOnlyList<string> PlannedCommands(StepContext context)
    {
        // Only the masked form reaches preview text; the real key is passed only in ExecuteAsync
        // through BuildAll.
        var masked = AnthropicEnvironment.MaskKey(context.OpenRouterKey);

        string Set(string name, string value)
            => $"[Environment]::SetEnvironmentVariable('{name}', '{value}', 'User')";

        if (context.Ops.Platform == OsPlatform.Windows)
        {
            return
            [
                Set(AnthropicEnvironment.BaseUrl, AnthropicEnvironment.BaseUrlValue),
                Set(AnthropicEnvironment.AuthToken, masked),
                Set(AnthropicEnvironment.Model, AnthropicEnvironment.ModelValue),
            ];
        }

        return
        [
            "# 寫入 ~/.zshrc 的受管區塊（重跑會取代區塊內容，不會重複累加）",
            $"export {AnthropicEnvironment.BaseUrl}='{AnthropicEnvironment.BaseUrlValue}'",
            $"export {AnthropicEnvironment.AuthToken}='{masked}'",
            $"export {AnthropicEnvironment.Model}='{AnthropicEnvironment.ModelValue}'",
        ];
    }

    public async Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct)
    {
        var ops = context.Ops;
        var baseUrl = await ops.GetUserEnvironmentVariableAsync(AnthropicEnvironment.BaseUrl, ct);
        var token = await ops.GetUserEnvironmentVariableAsync(AnthropicEnvironment.AuthToken, ct);
        var model = await ops.GetUserEnvironmentVariableAsync(AnthropicEnvironment.Model, ct);

        var problems = new List<string>();

        // The value is trimmed before an exact ordinal match. An unset variable and a wrong value
        // both count as problems but get different messages; a whitespace-only value gets the
        // "should be" message.
        if (!string.Equals(baseUrl?.Trim(), AnthropicEnvironment.BaseUrlValue, StringComparison.Ordinal))
        {
            problems.Add(baseUrl is null
                ? $"{AnthropicEnvironment.BaseUrl} 未設定"
                : $"{AnthropicEnvironment.BaseUrl} 應為 {AnthropicEnvironment.BaseUrlValue}");
        }

        // The token is checked only for presence and prefix here; OpenRouterKeyStep does the
        // remote validation.
        if (string.IsNullOrWhiteSpace(token))
        {
            problems.Add($"{AnthropicEnvironment.AuthToken} 未設定");
        }
        else if (!token.StartsWith(AnthropicEnvironment.KeyPrefix, StringComparison.Ordinal))
        {
            problems.Add($"{AnthropicEnvironment.AuthToken} 不是 {AnthropicEnvironment.KeyPrefix} 開頭");
        }

        if (!string.Equals(model?.Trim(), AnthropicEnvironment.ModelValue, StringComparison.Ordinal))
        {
            problems.Add(model is null
                ? $"{AnthropicEnvironment.Model} 未設定"
                : $"{AnthropicEnvironment.Model} 應為 {AnthropicEnvironment.ModelValue}");
        }

        // All problems are joined into one message, so a single run reports every wrong variable
        // at once.
        if (problems.Count > 0)
        {
            return new StepOutcome(StepState.Missing, string.Join("、", problems));
        }

        // 金鑰已存在於環境中，但不一定寫在當前 session 的 context。context 沒有時才採用環境的值。
        context.OpenRouterKey ??= token!.Trim();
        return new StepOutcome(StepState.Ok, "三個變數都已正確設定。");
    }

    public async Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string> log, CancellationToken ct)
    {
        var ops = context.Ops;
        var key = context.OpenRouterKey
                  ?? await ops.GetUserEnvironmentVariableAsync(AnthropicEnvironment.AuthToken, ct);

        if (string.IsNullOrWhiteSpace(key))
        {
            return new StepOutcome(StepState.NeedsUserAction, "需要先完成「OpenRouter 金鑰」這一步。");
        }

        // Trimmed before writing, so the stored variable and the hash in ConnectivityStep refer to
        // the same string.
        context.OpenRouterKey = key.Trim();

        log.Report(context.Ops.Platform == OsPlatform.Windows
            ? "寫入使用者環境變數…"
            : "寫入 ~/.zshrc 的受管區塊…");

        await ops.SetUserEnvironmentVariablesAsync(AnthropicEnvironment.BuildAll(context.OpenRouterKey), ct);

        // Re-reads the environment instead of trusting the write. On a mismatch the problem list
        // is kept as the message, and only the state changes to Failed.
        var verified = await DetectAsync(context, ct);
        if (verified.State != StepState.Ok)
        {
            return verified with { State = StepState.Failed };
        }

        log.Report("環境變數設定完成。");
        return verified;
    }
}
