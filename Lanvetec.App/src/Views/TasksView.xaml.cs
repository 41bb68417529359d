using System.Windows;
using System.Windows.Controls;

using Lanvetec.App.Services;
using Lanvetec.App.ViewModels;

namespace Lanvetec.App.Views;

/// <summary>任务记录页：最近任务与 AI 调用记录（DataContext 是 TasksViewModel）。</summary>
public partial class TasksView : UserControl
{
    public TasksView() => InitializeComponent();

    /// <summary>TasksViewModel has no refresh command; the button calls its RefreshAsync.</summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not TasksViewModel vm) return;
        try
        {
            await vm.RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("刷新失败：" + ex.Message, AppConfig.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
