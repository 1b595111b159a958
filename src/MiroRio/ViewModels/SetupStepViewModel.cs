using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MiroRio.Core.Setup;

namespace MiroRio.ViewModels;

/// <summary>One checklist row. Exposes the Core <see cref="SetupStepDescriptor"/> data for
/// binding, plus the step's detected state rendered as glyph, brush and label.</summary>
public partial class SetupStepViewModel : ViewModelBase
{
    public SetupStepDescriptor Descriptor { get; }

    // Forwarded from the descriptor so row bindings resolve directly on the view model.
    public string Title => Descriptor.Title;
    public string Description => Descriptor.Description;
    public bool MutatesMachine => Descriptor.MutatesMachine;
    public bool IsOpenRouterKey => Descriptor.Id == StepIds.OpenRouterKey;
    public bool IsClaudeCode => Descriptor.Id == StepIds.ClaudeCode;
    public bool IsClaudeCodeAndWindows => IsClaudeCode && OperatingSystem.IsWindows();
    public bool IsGitHubAccount => Descriptor.Id == StepIds.GitHubAccount;
    public bool IsGitStep => Descriptor.Id == StepIds.Git;
    /// <summary>
    /// The rows with their own action: the OpenRouter key, the GitHub account and git.
    /// </summary>
    public bool HasCustomAction => IsOpenRouterKey || IsGitHubAccount || IsGitStep;

    // One button per row: the key and GitHub rows have their own, the git row the generic one,
    // the rest 執行 until the step is done.
    public bool Verified => State == StepState.Ok || HasCustomAction;
    public bool ShowInstallAction => IsGitStep;

    /// <summary>The commands the step would run, as the runner plans them.</summary>
    public string CommandPreview { get; init; } = "";

    // StatusGlyph/StatusBrush/StatusLabel re-render when [State] changes.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusGlyph)),
     NotifyPropertyChangedFor(nameof(StatusBrush)), NotifyPropertyChangedFor(nameof(StatusLabel))]
    [NotifyPropertyChangedFor(nameof(Verified))]
    private StepState state;

    /// <summary>Detail/error text of the last outcome.</summary>
    [ObservableProperty] private string detail = string.Empty;

    /// <summary>Detected version of the last outcome; <c>null</c> when none was reported.</summary>
    [ObservableProperty] private string? version;

    /// <summary>
    /// isRequired defaults to true, the same as a step with no plan.
    /// </summary>
    public SetupStepViewModel(SetupStepDescriptor descriptor, bool isRequired = true) =>
        (Descriptor, IsRequired) = (descriptor, isRequired);

    public bool IsRequired { get; }

    public string RequirementLabel => IsRequired ? "必要" : "選填";

    /// <summary>
    /// All three fields are overwritten, so a null Version clears the one shown before.
    /// </summary>
    public void Apply(StepOutcome outcome)
    {
        State = outcome.State;
        Detail = outcome.Detail;
        Version = outcome.Version;
    }

    /// <summary>
    /// StepState.Unknown, which is set after an interrupted detection, has no case here and falls
    /// to the default.
    /// </summary>
    public string StatusGlyph => State switch
    {
        StepState.Ok => "✓",
        StepState.Failed => "✕",
        StepState.Missing => "!",
        StepState.NeedsUserAction => "→",
        StepState.Checking => "…",
        StepState.Skipped => "–",
        _ => "?"
    };

    public IBrush StatusBrush => Brush(State switch
    {
        StepState.Ok       => "#16A34A",   // green
        StepState.Failed       => "#DC2626",   // red
        StepState.Missing => "#D97706",   // orange
        StepState.NeedsUserAction => "#2563EB", // blue
        StepState.Checking     => "#6B7280",   // gray
        StepState.Skipped      => "#9CA3AF",   // gray
        _                      => "#9CA3AF"    // gray
    });

    public string StatusLabel => State switch
    {
        StepState.Ok => "完成",
        StepState.Failed => "失敗",
        StepState.Missing => "未安裝",
        StepState.NeedsUserAction => "待處理",
        StepState.Checking => "檢查中",
        StepState.Skipped => "已略過",
        _ => "未檢測"
    };

    /// <summary>
    /// A new brush is built on every read of StatusBrush.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
