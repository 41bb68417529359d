/*
 * Code-behind for the home page; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Lanvetec.App.Views;

/// <summary>首页：档案状态与计数、扫描整理、各页入口（DataContext 是 HomeViewModel）。</summary>
public partial class HomeView : UserControl
{
    public HomeView() => InitializeComponent();
}
