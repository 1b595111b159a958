namespace MiroRio.Core.Setup;
/// <summary>Setup step state: <c>Unknown</c> is the initial state (never probed),
/// <c>Checking</c> is set while that step's detection is running, and the
/// remaining states record the probe or execution result.</summary>
public enum StepState
{
    /// <summary>Initial state before any probe has returned a result.</summary>
    Unknown,

    /// <summary>A read-only detection is currently running.</summary>
    Checking,

    /// <summary>The probe reported the step needs doing.</summary>
    Missing,

    /// <summary>The probe reported the step needs a user action (paste a key,
    /// confirm a prompt) before it can proceed.</summary>
    NeedsUserAction,

    /// <summary>Already present — Skip, no command, no pre-click.</summary>
    Ok,

    /// <summary>Execution reported failure.</summary>
    Failed,

    /// <summary>The user chose to skip this optional step.</summary>
    Skipped,
}
