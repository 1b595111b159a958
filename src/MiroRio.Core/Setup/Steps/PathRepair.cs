/*
 * Adds a directory to PATH so that freshly installed tools can be found. EnsureOnProcessPath
 * appends the directory to this process's PATH when it is absent. EnsureOnUserPathAsync, on
 * Windows only, also appends it to the persistent user PATH through the platform ops, and it
 * always finishes with the process update. Membership checks split on the platform separator, skip
 * empty entries, ignore trailing slashes and backslashes, and ignore case only on Windows.
 */
using MiroRio.Core.Platform;

namespace MiroRio.Core.Setup.Steps;

/// <summary>
/// 讓剛安裝好的工具立刻對本程序與後續步驟可見。
/// 在 Windows 上另外永久寫入使用者 PATH。
/// 兩個平臺都會在這裡補到當前程序的 PATH，讓同一輪流程裡後面的步驟不必重開終端機也能找到它。
/// </summary>
internal static class PathRepair
{
    /// <summary>兩個平臺用同一組處理邏輯，只有分隔符與比較方式跟著平臺走。</summary>
    internal static bool EnsureOnProcessPath(StepContext context, string directory)
    {
        var separator = Separator(context);
        var current = Environment.GetEnvironmentVariable("PATH") ?? "";

        if (Contains(current, directory, separator, context))
        {
            // Returns false when the directory is already present and true after appending. An
            // empty PATH gets the directory alone, without a leading separator.
            return false;
        }

        Environment.SetEnvironmentVariable(
            "PATH",
            current.Length == 0 ? directory : $"{current}{separator}{directory}");
        return true;
    }

    /// <summary>在 Windows 上寫進「使用者」的 PATH，已存在時什麼都不做；兩個平臺都會補到當前程序的 PATH。</summary>
    internal static async Task EnsureOnUserPathAsync(
        StepContext context, string directory, CancellationToken ct, IProgress<string>? log = null)
    {
        if (context.Ops.Platform == OsPlatform.Windows)
        {
            try
            {
                var separator = Separator(context);
                // Reads the user-scope value, not this process's PATH, so the persistent entry is
                // checked and extended separately.
                var userPath = await context.Ops.GetUserEnvironmentVariableAsync("PATH", ct) ?? "";

                if (!Contains(userPath, directory, separator, context))
                {
                    await context.Ops.SetUserEnvironmentVariablesAsync(new Dictionary<string, string>
                    {
                        ["PATH"] = userPath.Length == 0 ? directory : $"{userPath}{separator}{directory}",
                    }, ct);
                    log?.Report($"已將 {directory} 加入使用者 PATH 環境變數。");
                }
            }
            catch (Exception ex)
            {
                log?.Report($"寫入使用者 PATH 時遭遇警告：{ex.Message}");
            }
        }

        // 讓同一輪安裝流程裡後面的步驟也看得到。
        EnsureOnProcessPath(context, directory);
    }

    private static char Separator(StepContext context)
        => context.Ops.Platform == OsPlatform.Windows ? ';' : ':';

    private static bool Contains(
        string path, string directory, char separator, StepContext context)
    {
        var comparison = context.Ops.Platform == OsPlatform.Windows
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // Example on Windows: the path "C:\Tools\;D:\x" contains "c:\tools" because the trailing
        // backslash is trimmed and case is ignored. On macOS, "/usr/local/bin/" matches
        // "/usr/local/bin" but not "/USR/local/bin".
        return path
            .Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(entry => string.Equals(
                entry.TrimEnd('\\', '/'),
                directory.TrimEnd('\\', '/'),
                comparison));
    }
}
