/*
 * Turns raw tool output into versions, GitHub user names, one-line summaries and shared error-code
 * strings. Classify checks its rules in a fixed order and the first match wins. Moving a rule
 * therefore changes which code a message matching several rules receives. ContainsStatus backs the
 * numeric rules so that a status code matches only as a standalone number.
 */
using System.Text.RegularExpressions;
using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup;

/// <summary>
/// 解析並分類外部工具（`gh`/`git`/`claude`/`code`/`python3`）的輸出。工具行為經 2026-08-12
/// 實測並記錄於 `notes/TEST_LOG.md`：版本取輸出中首個類版本標記；失敗語意優先看程序結果、其次訊息文字。
/// </summary>
public static partial class ToolOutput
{
    /// <summary>認證失效：401、403、Invalid API key 或 unauthorized。</summary>
    public const string Unauthorized = "401";

    /// <summary>限流／額度：429、rate limit 或 quota。</summary>
    public const string RateLimited = "429";

    /// <summary>
    /// Also returned for any plain "not found" phrase that the earlier command-not-found rules did
    /// not catch.
    /// </summary>
    public const string NotFound = "404";

    /// <summary>找不到工具：單一協定字串，程式與報告共用（2026-08-12 曾有兩個詞語混用）。</summary>
    public const string CommandNotFound = "command-not-found";

    /// <summary>SSH 驗證被拒（＝公開金鑰尚未綁到 GitHub）。</summary>
    public const string PublicKeyDenied = "publickey-denied";

    /// <summary>對著錯誤供應商的憑證：claude 把 Anthropic key 送去 `api.anthropic.com` 回 `Invalid API key`（2026-08-13 實測）。</summary>
    public const string WrongProvider = "wrong-provider";

    /// <summary>解譯器存在但版本低於下限。</summary>
    public const string PythonTooOld = "python-too-old";

    /// <summary>已在磁碟上找到安裝，但目前行程看不到它——PATH 沒重新整理（需重開 app）。</summary>
    public const string PathNotRefreshed = "path-not-refreshed";

    /// <summary>`<see cref="ParseVersion"/>` 只認這種形狀（`ABC123None`/`20260811` 不得判為版本）。</summary>
    [GeneratedRegex(@"\d+\.\d+(\.\d+)*", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern { get; }

    /// <summary>GitHub 問候行：`Hi &lt;user&gt;!`。</summary>
    [GeneratedRegex(@"^Hi (?<user>[A-Za-z0-9-]+)!", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex GitHubGreetingPattern { get; }

    /// <summary>自輸出首個類版本標記（`Python 3.9.6` `gh version 2.93.0 (...)` `1.121.0` `git version 2.50.1 (Apple Git-155)` `2.1.159 (Claude Code)`）。</summary>
    public static string? ParseVersion(string output)
    {
        // The first dotted number wins: "git version 2.50.1 (Apple Git-155)" gives "2.50.1". A run
        // of digits without a dot never matches, so a bare build number yields null.
        var match = VersionPattern.Match(output);
        return match.Success ? match.Value : null;
    }

    /// <summary>從 GitHub 的問候行取出帳號名。</summary>
    public static string? ParseGitHubUsername(string output)
    {
        // Multiline lets ^ match at the start of any line, so the greeting is found even after
        // other output. The name stops at the first character that is not a letter, digit or
        // hyphen.
        var match = GitHubGreetingPattern.Match(output);
        return match.Success ? match.Groups["user"].Value : null;
    }

    /// <summary>程序輸出已知的失敗語意（標準錯誤代碼），辨識不了則 null。</summary>
    public static string? Classify(ProcessResult result)
    {
        // The process-level not-found flag is checked before any text, so it wins regardless of
        // what the output says.
        if (result.NotFound)
        {
            return CommandNotFound;
        }

        var text = result.CombinedOutput;
        if (text.Contains("command not found", StringComparison.OrdinalIgnoreCase)
            || text.Contains("is not recognized as", StringComparison.OrdinalIgnoreCase))
        {
            return CommandNotFound;
        }

        if (text.Contains("Permission denied (publickey)", StringComparison.OrdinalIgnoreCase))
        {
            return PublicKeyDenied;
        }

        // 先偵對供應商：`api.anthropic.com` 的 Invalid API key 本身就是「跑錯伺服器」的鐵證，
        // 不能再被「401」「invalid api key」兜轉成泛稱認證失效。
        if (text.Contains("api.anthropic.com", StringComparison.OrdinalIgnoreCase))
        {
            return WrongProvider;
        }

        // Checked before the auth rule, so output that mentions both 429 and unauthorized is
        // classified as RateLimited.
        if (ContainsStatus(text, RateLimited) || text.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("quota", StringComparison.OrdinalIgnoreCase))
        {
            return RateLimited;
        }

        // 403 is folded into the same Unauthorized code as 401.
        if (ContainsStatus(text, Unauthorized) || ContainsStatus(text, "403")
            || text.Contains("invalid api key", StringComparison.OrdinalIgnoreCase)
            || text.Contains("unauthorized", StringComparison.OrdinalIgnoreCase))
        {
            return Unauthorized;
        }

        // Placed last because "not found" is broad. Text with "command not found" never reaches
        // this rule, since the earlier rule already matched it.
        if (ContainsStatus(text, NotFound) || text.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            return NotFound;
        }

        // Null means no rule matched; the callers shown store it as an absent ErrorCode.
        return null;
    }

    /// <summary>取輸出的首個非空白行當一行摘要（含片段——僅用於內部錯誤詳情，不進回報）。</summary>
    public static string Summarize(string output, int maxLength = 160)
    {
        // Splitting on \n and trimming also drops the \r of CRLF output, and empty or
        // whitespace-only output gives "". Example: a 200-character first line becomes its first
        // 160 characters followed by an ellipsis.
        var line = output.Split('\n').Select(candidate => candidate.Trim()).FirstOrDefault(candidate => candidate.Length > 0) ?? "";
        return line.Length <= maxLength ? line : line[..maxLength] + "…";
    }

    /// <summary>狀態碼需獨立出現：前後都不是數字，避免長數字中的片段被誤判。</summary>
    private static bool ContainsStatus(string text, string code)
    {
        // Every occurrence is scanned. In "code 14012" the 401 has digits on both sides and is
        // skipped, while in "HTTP 401:" it stands alone and matches.
        var index = 0;
        while ((index = text.IndexOf(code, index, StringComparison.Ordinal)) >= 0)
        {
            var digitBefore = index > 0 && char.IsAsciiDigit(text[index - 1]);
            var end = index + code.Length;
            var digitAfter = end < text.Length && char.IsAsciiDigit(text[end]);
            if (!digitBefore && !digitAfter)
            {
                return true;
            }

            // Restarting at the end of the rejected occurrence moves the search past it, so the
            // same occurrence is not found again.
            index = end;
        }

        return false;
    }
}
