using System.Windows;
using System.Windows.Controls;

using Lanvetec.App.Services;
using Lanvetec.App.ViewModels;

namespace Lanvetec.App;

/// <summary>
/// 主窗口：一个 ContentControl 显示当前页面的 view model，DataTemplate 为它选出对应的 View。
/// 还没有档案目录时显示引导页，否则显示首页。
/// </summary>
public partial class MainWindow : Window
{
    public static readonly DependencyProperty CurrentPageProperty =
        DependencyProperty.Register(nameof(CurrentPage), typeof(object), typeof(MainWindow));

    // Each page view model is made once and kept, so a page keeps its state (a running analysis,
    // a pending payment) while another page is shown.
    private HomeViewModel? _home;
    private FillViewModel? _fill;
    private TasksViewModel? _tasks;
    private PaymentTestViewModel? _payment;

    public object? CurrentPage
    {
        get => GetValue(CurrentPageProperty);
        private set => SetValue(CurrentPageProperty, value);
    }

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        if (string.IsNullOrWhiteSpace(AppServices.Settings.RootPath) || AppServices.Service?.HasRoot != true)
            _ = ShowAsync(new OnboardingViewModel(Navigate));
        else
            Navigate("home");
    }

    /// <summary>
    /// The navigate action the view models are given. "home", "fill", "tasks" and "payment" have a
    /// page; any other key ("ask", "pending", "archive", "files") keeps the current page and says
    /// that page is not in this version.
    /// </summary>
    private async void Navigate(string key)
    {
        var firstHome = key == "home" && _home is null;
        object? page = key switch
        {
            "home" => _home ??= new HomeViewModel(Navigate),
            "fill" => _fill ??= new FillViewModel(),
            "tasks" => _tasks ??= new TasksViewModel(),
            "payment" => _payment ??= new PaymentTestViewModel(),
            _ => null,
        };
        if (page is null)
        {
            var name = key switch { "ask" => "问答", "pending" => "待确认", "archive" => "我的档案", "files" => "档案文件", _ => key };
            MessageBox.Show($"「{name}」页面不在这个版本中。", AppConfig.AppName);
            return;
        }

        await ShowAsync(page);
        // The first showing of home scans the archive folder once; the scan starts automatic
        // organizing when files wait for analysis.
        if (firstHome) await _home!.SilentScanAsync();
    }

    private async Task ShowAsync(object page)
    {
        // Leaving the payment page stops its polling; the manual query still checks the order.
        if (CurrentPage is PaymentTestViewModel leaving && !ReferenceEquals(leaving, page))
            leaving.Stop();
        CurrentPage = page;
        NavBar.Visibility = page is OnboardingViewModel ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            if (page is IRefreshable refreshable) await refreshable.RefreshAsync();
            if (page is PaymentTestViewModel payment) await payment.OnLoadedAsync();
        }
        catch (Exception ex)
        {
            AppServices.Log.Error("页面刷新失败", ex);
            MessageBox.Show("刷新失败：" + ex.Message, AppConfig.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnNavClick(object sender, RoutedEventArgs e) => Navigate((string)((Button)sender).Tag);
}
