using MiroRio.Core.Api;
using MiroRio.Core.Setup.Steps;

namespace MiroRio.Core.Setup;

/// <summary>
/// 行前設定的步驟清單。<b>順序即依賴順序</b>：金鑰 → claude →（環境變數）→（連線）
/// → gh（需先能連 GitHub）→ git → VS Code（不硬依賴）→ Python。依賴缺失以持久的
/// NeedsUserAction 呈現、不當一般失敗。
/// </summary>
public static class SetupSteps
{
    /// <summary>
    /// Ids must be unique because SetupEngine keys steps by Id. Keep this order in step with
    /// SetupStepCatalog.All.
    /// </summary>
    public static IReadOnlyList<ISetupStep> CreateAll(IOpenRouterApi openRouter) =>
    [
        new OpenRouterKeyStep(openRouter),
        new ClaudeCodeStep(),
        new EnvVarStep(),
        new ConnectivityStep(),
        new GitHubAccountStep(),
        new GitStep(),
        new VsCodeStep(),
        new PythonStep(),
    ];
}
