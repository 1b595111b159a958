/*
 * Checks the OpenRouter key from the context or, failing that, from the user's auth-token
 * variable. A blank key needs user action, and a wrong prefix fails with "bad-prefix". Otherwise
 * the trimmed key is stored in the context and validated through the injected IOpenRouterApi.
 * ExecuteAsync only logs and runs the same detection, so every detection makes a remote validation
 * call.
 */
using MiroRio.Core.Api;
using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup.Steps;

public sealed class OpenRouterKeyStep : ISetupStep
{
    private IOpenRouterApi _api;

    public OpenRouterKeyStep(IOpenRouterApi api)
    {
        _api = api;
    }

    public string Id => StepIds.OpenRouterKey;

    public IReadOnlyList<string> PlannedCommands(StepContext context) => Array.Empty<string>();

    public async Task<StepOutcome> DetectAsync(StepContext context, CancellationToken ct)
    {
        var key = context.OpenRouterKey
                  ?? await context.Ops.GetUserEnvironmentVariableAsync(AnthropicEnvironment.AuthToken, ct);

        if (string.IsNullOrWhiteSpace(key))
        {
            return new StepOutcome(StepState.NeedsUserAction, "請到 openrouter.ai 建立金鑰後貼上。");
        }

        key = key.Trim();
        if (!key.StartsWith(AnthropicEnvironment.KeyPrefix, StringComparison.Ordinal))
        {
            return new StepOutcome(StepState.Failed, $"金鑰格式不正確，應該以 {AnthropicEnvironment.KeyPrefix} 開頭。", ErrorCode: "bad-prefix");
        }

        // Stored before the remote check, so a well-formed key that the service rejects still
        // remains in the context for later steps.
        context.OpenRouterKey = key;

        var validation = await _api.ValidateKeyAsync(key, ct);
        // The Ok message shows only the masked key; on failure the API's detail and error code are
        // passed through unchanged.
        return validation.IsValid
            ? new StepOutcome(StepState.Ok, $"金鑰有效（{AnthropicEnvironment.MaskKey(key)}）")
            : new StepOutcome(StepState.Failed, validation.Detail, ErrorCode: validation.ErrorCode);
    }

    public Task<StepOutcome> ExecuteAsync(StepContext context, IProgress<string> log, CancellationToken ct)
    {
        log.Report("驗證 OpenRouter 金鑰…");
        return DetectAsync(context, ct);
    }
}
