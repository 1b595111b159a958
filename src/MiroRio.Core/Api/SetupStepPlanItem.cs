/*
 * Holds one setup step's identifier, a required flag and an integer position.
 */
namespace MiroRio.Core.Api;

public sealed record SetupStepPlanItem(string Id, bool Required, int Position);
