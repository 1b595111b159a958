using MiroRio.Models;

namespace MiroRio.Views;

public enum OpenRouterKeyChoice
{
    HaveKey,
    NeedKey,
}

public enum StepStatusType
{
    Ok,
    Failed,
    Warning,
}
