namespace MiroRio.Core.Platform;
/// <summary>Where an environment variable is read from.</summary>
public enum EnvironmentScope
{
    /// <summary>The current process environment.</summary>
    Process = 0,

    /// <summary>The user's persisted environment.</summary>
    User = 1,

    /// <summary>The machine-wide persisted environment.</summary>
    Machine = 2,
}
