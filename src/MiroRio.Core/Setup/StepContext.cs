using MiroRio.Core.Api;
using MiroRio.Core.Platform;
namespace MiroRio.Core.Setup;
/// <summary>The state every step of one run shares: the platform, what earlier steps
/// learned (the key, the GitHub account), the signed-in camper and the active plan.</summary>
public sealed class StepContext(IPlatformOps ops)
{
    public IPlatformOps Ops { get; } = ops;

    /// <summary>
    /// Steps write these fields and later steps read them. EnvVarStep fills OpenRouterKey from the
    /// environment when it is empty.
    /// </summary>
    public string? OpenRouterKey { get; set; }

    public string? GitHubUsername { get; set; }

    /// <summary>The signed-in camper; null before sign-in.</summary>
    public UserProfile? Profile { get; set; }

    /// <summary>
    /// ActiveSteps resolves the plan on every read. Changing this field changes which steps get
    /// reported.
    /// </summary>
    public SetupPlan? ActivePlan { get; set; }

    /// <summary>The plan's steps, or the whole catalog when no plan is active.</summary>
    public IReadOnlyList<SetupStepDescriptor> ActiveSteps =>
        ActivePlan is null ? SetupStepCatalog.All : SetupPlanResolver.Resolve(ActivePlan).Steps;
}
