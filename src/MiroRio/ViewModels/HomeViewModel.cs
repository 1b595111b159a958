/*
 * Drives the home page: it loads upcoming camps, pairs each with its setup plan and reports update
 * and auto-start status. LoadAsync fetches the events and the setup plans separately, so a failed
 * plan request still leaves the event list shown. It then wraps each upcoming event in a
 * CampEventViewModel and may pre-select one. InitializeAsync runs the load before the startup
 * update check. The setup commands and sign-out only raise events for a host to act on, and both
 * update paths write the same four status properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRio.Core.Api;
using MiroRio.Services;

namespace MiroRio.ViewModels;

/// <summary>Home list of upcoming camps with a per-event setup action.</summary>
public partial class HomeViewModel : ViewModelBase
{
    private readonly IAuthService _auth;
    private readonly IEventsService _events;
    private readonly IUpdateService _updateService;
    private readonly IAutoStartService _autoStartService;

    public HomeViewModel(IAuthService auth, IEventsService events, IUpdateService? updateService = null, IAutoStartService? autoStartService = null)
    {
        _auth = auth;
        _events = events;
        // Missing services fall back to concrete defaults, so callers only have to supply auth and
        // events.
        _updateService = updateService ?? new VelopackUpdateService();
        _autoStartService = autoStartService ?? new AutoStartService();
        // Auto-start state is read once here; after that only ToggleAutoStart changes it.
        IsAutoStartEnabled = _autoStartService.IsAutoStartEnabled();
    }

    /// <summary>Raised when the camper starts setup for a selected event.</summary>
    public event Action<SetupPlan, string>? StartSetupRequested;
    /// <summary>Raised when the user signs out from the home page.</summary>
    public event Action? SignOutRequested;

    /// <summary>
    /// Each change to IsLoading makes StartSetupCommand re-evaluate CanStartSetup.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartSetupCommand))] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private CampEventViewModel? _selectedEvent;

    /// <summary>
    /// This is computed, not stored, so nothing notifies on it automatically; LoadAsync raises the
    /// change by hand after rebuilding Events.
    /// </summary>
    public bool HasSetupEvents => Events.Any(e => e.CanStartSetup);
    [ObservableProperty] private string _refreshStatusText = "尚未載入活動列表";
    [ObservableProperty] private string _updateStatusText = "正在檢查自動更新服務…";
    [ObservableProperty] private string _updateStatusBadgeText = "🟡 測試中";
    [ObservableProperty] private string _updateStatusBackground = "#FEF3C7";
    [ObservableProperty] private string _updateStatusForeground = "#D97706";
    [ObservableProperty] private bool _isAutoStartEnabled;
    [ObservableProperty] private bool _isCheckingUpdate;

    /// <summary>Camper's display name from the session profile.</summary>
    public string DisplayName => _auth.Current?.Profile.Name ?? "同學";
    /// <summary>Club id from the session profile, or empty if unavailable.</summary>
    public string ClubId => _auth.Current?.Profile.ClubId ?? "";
    /// <summary>Upcoming events shown on the home page.</summary>
    public ObservableCollection<CampEventViewModel> Events { get; } = new();

    /// <summary>Loads the camper's upcoming camps and setup-plan availability.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        RefreshStatusText = "正在重新載入…";
        try
        {
            var all = await _events.GetEventsAsync();
            var plansByEventId = new Dictionary<int, SetupPlan>();
            // Stays true unless the plan request throws; every row receives it, so rows can tell
            // "no plan" apart from "plans unknown".
            var plansKnown = true;
            try
            {
                // Keyed by event id. If an id repeats, the later plan overwrites the earlier one.
                foreach (var setupEvent in await _events.GetSetupEventsAsync()) plansByEventId[setupEvent.Event.Id] = setupEvent.Plan;
            }
            catch (Exception planEx) { plansKnown = false; ErrorMessage = "無法載入行前設定步驟：" + planEx.Message; }
            // Clearing happens only after both fetches, so a failed GetEventsAsync leaves the
            // previous list in place.
            Events.Clear();
            foreach (var e in CampEventSelection.Upcoming(all, DateTimeOffset.Now))
                Events.Add(new CampEventViewModel(e, plansByEventId.GetValueOrDefault(e.Id), plansKnown));
            // Auto-selects only when exactly one event can start setup. For example, 3 events with
            // 1 setup-capable selects it; 2 setup-capable selects nothing.
            SelectedEvent = Events.Count(p => p.CanStartSetup) == 1 ? Events.First(p => p.CanStartSetup) : null;
            OnPropertyChanged(nameof(HasSetupEvents));
            var setupCount = Events.Count(p => p.CanStartSetup);
            RefreshStatusText = plansKnown
                ? $"{DateTimeOffset.Now:HH:mm:ss} 已更新 — {Events.Count} 場活動，{setupCount} 場需要行前設定"
                : $"{DateTimeOffset.Now:HH:mm:ss} 活動已更新，但行前設定狀態未取得";
        }
        catch (Exception ex) { ErrorMessage = "無法載入活動列表：" + ex.Message; RefreshStatusText = $"{DateTimeOffset.Now:HH:mm:ss} 更新失敗"; }
        finally { IsLoading = false; }
    }

    /// <summary>User-triggered refresh. Ignored while a load is already running so
    /// repeated clicks don't pile up requests.</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Skips while a load is running, but a caller can still invoke LoadAsync directly.
        if (IsLoading) return;
        await LoadAsync();
    }

    public async Task InitializeAsync()
    {
        // LoadAsync catches its own exceptions, so the update check runs even after a failed load.
        await LoadAsync();
        await CheckUpdateStatusAsync();
    }

    private async Task CheckUpdateStatusAsync()
    {
        try
        {
            var result = await _updateService.CheckForUpdatesManualAsync();
            UpdateStatusText = result.StatusText;

            if (result.IsConnected)
            {
                if (result.HasUpdate)
                {
                    UpdateStatusBadgeText = "🚀 有新版本";
                    UpdateStatusBackground = "#DBEAFE";
                    UpdateStatusForeground = "#1D4ED8";
                    // Applying the update is started without awaiting, so any later failure is not
                    // seen by this method's catch.
                    _ = _updateService.CheckAndApplyUpdatesAsync();
                }
                else
                {
                    UpdateStatusBadgeText = "🟢 已是最新版";
                    UpdateStatusBackground = "#D1FAE5";
                    UpdateStatusForeground = "#059669";
                }
            }
            else
            {
                UpdateStatusBadgeText = "🔴 連線失敗";
                UpdateStatusBackground = "#FEE2E2";
                UpdateStatusForeground = "#DC2626";
            }
        }
        catch (Exception ex)
        {
            UpdateStatusText = "自動更新服務：檢測失敗 (" + ex.Message + ")";
            UpdateStatusBadgeText = "🔴 連線失敗";
            UpdateStatusBackground = "#FEE2E2";
            UpdateStatusForeground = "#DC2626";
        }
    }

    /// <summary>
    /// Requires a selected event that has a plan; selecting a planless event disables the command.
    /// </summary>
    private bool CanStartSetup() => SelectedEvent?.Plan is not null;
    [RelayCommand(CanExecute = nameof(CanStartSetup))]
    private void StartSetup()
    {
        // Passes the plan together with the event name so the host can label the setup flow.
        if (SelectedEvent?.Plan is { } plan) StartSetupRequested?.Invoke(plan, SelectedEvent.Name);
    }
    [RelayCommand]
    private void StartSetupFor(CampEventViewModel campEvent)
    {
        if (campEvent?.Plan is null) return; // planless events never start setup
        // Sets the selection first, so the list click and StartSetupCommand see the same event.
        SelectedEvent = campEvent;
        StartSetupRequested?.Invoke(campEvent.Plan, campEvent.Name);
    }
    [RelayCommand]
    private void SignOut() => SignOutRequested?.Invoke();

    /// <summary>Manually checks for updates and shows the result.</summary>
    [RelayCommand]
    public async Task CheckForUpdatesAsync()
    {
        // Stops overlapping manual checks while one is still in flight.
        if (IsCheckingUpdate) return;
        IsCheckingUpdate = true;
        UpdateStatusText = "正在檢查新版本…";
        // Shows a pending badge before the await, so the user sees feedback right away.
        UpdateStatusBadgeText = "🟡 檢查中";
        UpdateStatusBackground = "#FEF3C7";
        UpdateStatusForeground = "#D97706";

        try
        {
            var result = await _updateService.CheckForUpdatesManualAsync();
            UpdateStatusText = result.StatusText;

            if (result.IsConnected)
            {
                if (result.HasUpdate)
                {
                    UpdateStatusBadgeText = "🚀 有新版本";
                    UpdateStatusBackground = "#DBEAFE";
                    UpdateStatusForeground = "#1D4ED8";
                }
                else
                {
                    UpdateStatusBadgeText = "🟢 已是最新版";
                    UpdateStatusBackground = "#D1FAE5";
                    UpdateStatusForeground = "#059669";
                }
            }
            else
            {
                UpdateStatusBadgeText = "🔴 連線失敗";
                UpdateStatusBackground = "#FEE2E2";
                UpdateStatusForeground = "#DC2626";
            }

            // Unlike the startup check, this starts the apply step after any check that didn't
            // throw, whatever the result was. It is not awaited.
            _ = _updateService.CheckAndApplyUpdatesAsync();
        }
        catch (Exception ex)
        {
            UpdateStatusText = "檢查更新失敗 (" + ex.Message + ")";
            UpdateStatusBadgeText = "🔴 檢查失敗";
            UpdateStatusBackground = "#FEE2E2";
            UpdateStatusForeground = "#DC2626";
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    /// <summary>Toggles starting the app automatically.</summary>
    [RelayCommand]
    public void ToggleAutoStart()
    {
        var newState = !IsAutoStartEnabled;
        // The flag changes only when the service reports success, so a failed toggle leaves the UI
        // matching the old state.
        if (_autoStartService.SetAutoStart(newState))
        {
            IsAutoStartEnabled = newState;
        }
    }
}
