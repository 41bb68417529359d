using System.Windows;
using System.Windows.Threading;

using Lanvetec.App.Services;

namespace Lanvetec.App;

/// <summary>程序的起点：先让 AppServices 组装档案服务等，再打开主窗口。</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // Reading Service runs AppServices' static constructor, which composes everything. A
            // failed ArchiveService leaves Service null: the window still opens and its pages do
            // nothing.
            if (AppServices.Service is null)
                MessageBox.Show("档案服务启动失败，详情见 %APPDATA%\\Lanvetec\\logs 下的日志。",
                    AppConfig.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (TypeInitializationException ex)
        {
            // Settings, log or database could not be created, so nothing could work.
            MessageBox.Show("程序启动失败：" + (ex.InnerException ?? ex).Message,
                AppConfig.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        new MainWindow().Show();
    }

    /// <summary>
    /// An exception a command lets through is logged and shown, and the program keeps running.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppServices.Log.Error("未处理的异常", e.Exception);
        MessageBox.Show("出错了：" + e.Exception.Message, AppConfig.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
