/*
 * Code-behind for the onboarding page; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Lanvetec.App.Views;

/// <summary>引导页：选择档案目录、扫描进度、进入首页（DataContext 是 OnboardingViewModel）。</summary>
public partial class OnboardingView : UserControl
{
    public OnboardingView() => InitializeComponent();
}
