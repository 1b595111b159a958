/*
 * Turns ordinary window closes into hiding, and lets a real close through only after RequestQuit
 * sets the flag.
 */
using Avalonia.Controls;
using MiroRio.Native;

namespace MiroRio.Views;

// 主視窗承載選單、狀態列與內容區；關閉動作改成「隱藏至工作列/Dock」，流程才不中斷。
// _quitting 旗標讓「結束應用」與關閉視窗能正常走完，只有一般關閉按鈕被攔截。
public partial class MainWindow : Window
{
    private bool _quitting;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 真正結束程式時呼叫。
    /// </summary>
    public void RequestQuit()
    {
        // Set before Close so that OnClosing sees it as true and allows this close.
        _quitting = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_quitting)
        {
            // Cancelling the close leaves the window undisposed, so it can be shown again later.
            e.Cancel = true;
            Hide();

            // 在 macOS 上隱藏視窗時一併隱藏 Dock 圖示。
            if (OperatingSystem.IsMacOS())
            {
                MacDockIcon.Hide();
            }
            return;
        }

        base.OnClosing(e);
    }
}
