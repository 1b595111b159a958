/*
 * Shows a progress dialog whose title, growing log and final status are set from outside through
 * three methods. Each method posts its work to the UI thread, so callers on background threads can
 * use it. Log lines build up in a StringBuilder, and the whole text is reassigned after each
 * append. MarkFinished hides the progress bar and colours the summary green or red.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;

namespace MiroRio.Views;

public partial class TerminalConsoleDialog : Window
{
    /// <summary>
    /// Holds every line appended so far; it is only touched inside callbacks posted to the UI
    /// thread.
    /// </summary>
    private readonly StringBuilder _log = new();

    public TerminalConsoleDialog()
    {
        InitializeComponent();
        
        // Closing returns no dialog result.
        CloseButton.Click += (_, _) => Close();
    }

    public void SetTitleText(string title)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Title = title;
            HeaderTitleText.Text = title;
        });
    }

    public void AppendLog(string text)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _log.AppendLine(text);
            // The whole buffer is copied on each append, so the cost grows with the log's length.
            LogTextBlock.Text = _log.ToString();
            // Scrolling after the text is set keeps the newest line in view.
            LogScrollViewer.ScrollToEnd();
        });
    }

    public void MarkFinished(bool success, string summaryText)
    {
        Dispatcher.UIThread.Post(() =>
        {
            ProgressBar.IsVisible = false;
            if (success)
            {
                StatusSummaryText.Text = $"[成功] {summaryText}";
                StatusSummaryText.Foreground = new SolidColorBrush(Color.Parse("#10B981"));
            }
            else
            {
                StatusSummaryText.Text = $"[失敗] {summaryText}";
                StatusSummaryText.Foreground = new SolidColorBrush(Color.Parse("#EF4444"));
            }
        });
    }
}
