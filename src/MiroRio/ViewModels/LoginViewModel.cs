/*
 * Runs interactive sign-in through the auth service, showing busy and error state, and raises
 * SignedIn with the session on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRio.Core.Api;

namespace MiroRio.ViewModels;

/// <summary>Sign-in page that hands off to the auth service.</summary>
public partial class LoginViewModel(IAuthService auth) : ViewModelBase
{
    /// <summary>Raised with the session once sign-in completes.</summary>
    public event Action<AuthSession>? SignedIn;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;

    [RelayCommand]
    private async Task SignInAsync()
    {
        // Clears the previous error so a retry starts from a clean message.
        IsBusy = true; ErrorMessage = null;
        try
        {
            var session = await auth.SignInAsync();
            // A null session counts as cancellation, not an error; the finally block still resets
            // IsBusy.
            if (session is null) { ErrorMessage = "登入已取消。"; return; }
            // Raised only for a non-null session.
            SignedIn?.Invoke(session);
        }
        catch (Exception ex) { ErrorMessage = "登入失敗：" + ex.Message; }
        finally { IsBusy = false; }
    }
}
