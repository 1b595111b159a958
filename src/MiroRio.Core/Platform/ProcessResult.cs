namespace MiroRio.Core.Platform;
/// <summary>What a finished process left behind: its exit code and both output streams.
/// <see cref="NotFound"/> marks an executable that could not be started at all.</summary>
public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError, bool NotFound = false)
{
    /// <summary>Started and exited with code 0.</summary>
    public bool Success => !NotFound && ExitCode == 0;

    /// <summary>Standard output followed by standard error.</summary>
    public string CombinedOutput => StandardOutput + StandardError;
}
