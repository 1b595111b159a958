using Avalonia.Controls;

namespace MiroRio.Views;

/// <summary>
/// 初始設定檢測頁：標題列 + 進度條 + 各步驟卡片 + loading 指示。
/// </summary>
public partial class SetupView : UserControl
{
    public SetupView()
    {
        // Builds the control tree from the paired AXAML; call before touching child controls.
        InitializeComponent();
    }
}
