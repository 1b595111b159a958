namespace MiroRio.Core.Api;
/// <summary>Activation view of a setup event: its event id, configuration hash
/// and the plan's steps.</summary>
public sealed record SetupPlan(int EventId, string ConfigurationHash, IReadOnlyList<SetupStepPlanItem> Steps)
{
    /// <summary>Step ids ordered by their plan position.</summary>
    public IReadOnlyList<string> OrderedStepIds { get; } =
        Steps.OrderBy(static step => step.Position).Select(static step => step.Id).ToList();

    /// <summary>The plan's required flag for a step id.</summary>
    public bool IsRequired(string stepId) =>
        Steps.Any(step => step.Id == stepId && step.Required);
}
