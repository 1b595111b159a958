namespace MiroRio.Core.Setup;
/// <summary>The plan's step ids (the same ids the backend's setup plans use).</summary>
public static class StepIds
{
    /// <summary>
    /// These strings are matched against plan step ids and written into the report. Renaming one
    /// breaks both.
    /// </summary>
    public const string OpenRouterKey = "openrouter-key";
    public const string ClaudeCode = "claude-code";
    public const string EnvVars = "env-vars";
    public const string Connectivity = "connectivity";
    public const string GitHubAccount = "github-account";
    public const string Git = "git";
    public const string VsCode = "vscode";
    public const string Python = "python";
}
