/*
 * Resolves a bare command name to the first matching file in a separator-delimited directory list.
 * Existence is checked through the injected fileExists predicate, so this code does no file system
 * access of its own. A name without an extension is tried in each directory with every extension
 * in order. WindowsExtensions builds that extension list from a semicolon list.
 */
namespace MiroRio.Core.Platform;

/// <summary>Pure core of resolving an executable on the PATH.</summary>
internal static class ExecutablePathResolver
{
    internal static string? Resolve(
        string executable,
        string path,
        IReadOnlyList<string> extensions,
        char separator,
        Func<string, bool> fileExists)
    {
        if (string.IsNullOrEmpty(executable))
        {
            return null;
        }

        // Rooted names, and names containing either slash, are never searched; null means no PATH
        // match.
        if (Path.IsPathRooted(executable) || executable.Contains('/') || executable.Contains('\\'))
        {
            return null;
        }

        // "tool.exe" is tried once as written, while "tool" with [".COM", ".EXE"] tries tool.COM
        // and then tool.EXE in each directory before moving to the next.
        var candidateExtensions = Path.HasExtension(executable) ? (IReadOnlyList<string>)[""] : extensions;

        foreach (var directory in path.Split(separator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Entries may carry padding or surrounding quotes, and a quoted directory with spaces
            // still resolves.
            var location = directory.Trim().Trim('"');
            if (location.Length == 0)
            {
                continue;
            }

            foreach (var extension in candidateExtensions)
            {
                string fullPath;
                try
                {
                    fullPath = Path.Combine(location, executable + extension);
                }
                catch (ArgumentException)
                {
                    // If combining throws, the remaining extensions for this directory are skipped
                    // and the next directory is tried.
                    break;
                }

                if (fileExists(fullPath))
                {
                    return fullPath;
                }
            }
        }

        return null;
    }

    internal static IReadOnlyList<string> WindowsExtensions(string? pathExt)
    {
        var extensions = (pathExt ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => entry.StartsWith('.') ? entry : "." + entry)
            .ToArray();

        // "exe; .bat" yields [".exe", ".bat"], while null, empty or separator-only input falls
        // back to the four defaults.
        return extensions.Length > 0 ? extensions : [".COM", ".EXE", ".BAT", ".CMD"];
    }
}
