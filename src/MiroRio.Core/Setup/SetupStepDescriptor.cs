using MiroRio.Core.Api;
namespace MiroRio.Core.Setup;
/// <summary>What the checklist shows of one step: its id, title, description and whether
/// running it changes the machine.</summary>
public sealed record SetupStepDescriptor(string Id, string Title, string Description, bool MutatesMachine);

/// <summary>Every step the client knows, in dependency order (the order of <see cref="SetupSteps.CreateAll"/>).</summary>
public static class SetupStepCatalog
{
    /// <summary>
    /// Keep this in the same order as SetupSteps.CreateAll. This order is the dependency order, and
    /// it is what ActiveSteps shows when no plan is active. Resolve keeps the plan's own order and
    /// drops ids not listed here. A plan that repeats an id gets that step twice.
    /// </summary>
    public static IReadOnlyList<SetupStepDescriptor> All { get; } =
    [
        new(StepIds.OpenRouterKey, "OpenRouter 金鑰", "建立並驗證 OpenRouter 金鑰。", false),
        new(StepIds.ClaudeCode, "Claude Code CLI", "以官方安裝程式安裝 claude 指令。", true),
        new(StepIds.EnvVars, "環境變數", "設定 Anthropic 相容端點的三個環境變數。", true),
        new(StepIds.Connectivity, "連線測試", "用 claude 實際呼叫一次 API。", false),
        new(StepIds.GitHubAccount, "GitHub 帳號", "註冊 GitHub 並完成 Email 驗證。", false),
        new(StepIds.Git, "Git 與 SSH 金鑰", "安裝 Git、設定身分並把 SSH 金鑰綁到 GitHub。", true),
        new(StepIds.VsCode, "VS Code", "安裝 Visual Studio Code 編輯器。", true),
        new(StepIds.Python, "Python", "安裝 Python 3.9 以上版本。", true),
    ];
}

/// <summary>A setup plan resolved against the catalog.</summary>
public sealed record ResolvedSetupPlan(SetupPlan Plan, IReadOnlyList<SetupStepDescriptor> Steps);

/// <summary>Resolves a plan to the steps this client knows, in plan-position order.</summary>
public static class SetupPlanResolver
{
    /// <summary>Ids the catalog doesn't know are left out.</summary>
    public static ResolvedSetupPlan Resolve(SetupPlan plan) =>
        new(plan, plan.OrderedStepIds
            .Select(id => SetupStepCatalog.All.FirstOrDefault(step => step.Id == id))
            .OfType<SetupStepDescriptor>()
            .ToList());
}
