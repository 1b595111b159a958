namespace MiroRio.Core.Setup.Steps;

/// <summary>
/// Claude Code 讀的三個 Anthropic 變數，指向 OpenRouter 的 Anthropic 相容端點。
/// </summary>
public static class AnthropicEnvironment
{
    public const string AuthToken = "ANTHROPIC_AUTH_TOKEN";

    public const string BaseUrl = "ANTHROPIC_BASE_URL";

    /// <summary>結尾不加 /v1（ConnectivityStep 的 404 說明）。</summary>
    public const string BaseUrlValue = "https://openrouter.ai/api";

    public const string Model = "ANTHROPIC_MODEL";

    public const string ModelValue = "qwen/qwen3-coder:free";

    public const string KeyPrefix = "sk-or-";

    /// <summary>只留前綴與末四碼，讓預覽指令不會露出原始金鑰。</summary>
    public static string MaskKey(string? key)
    {
        var trimmed = key?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            return "<你的 OpenRouter 金鑰>";
        }

        // KeyPrefix plus four is 10 characters. "sk-or-abcd1234" becomes "sk-or-****1234". A key
        // of 10 characters or fewer shows only the prefix, so no part of it leaks.
        return trimmed.Length <= KeyPrefix.Length + 4
            ? KeyPrefix + "****"
            : $"{trimmed[..KeyPrefix.Length]}****{trimmed[^4..]}";
    }

    public static IReadOnlyDictionary<string, string> BuildAll(string key) => new Dictionary<string, string>
    {
        [BaseUrl] = BaseUrlValue,
        [AuthToken] = key,
        [Model] = ModelValue,
    };
}
