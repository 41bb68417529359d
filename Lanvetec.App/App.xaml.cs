using System.Windows;

using Lanvetec.App.Services;

namespace Lanvetec.App;

/// <summary>程序的起点：先让 AppServices 组装档案服务等，再打开主窗口。</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Reading Service runs AppServices' static constructor, which composes everything. A
        // failed ArchiveService leaves Service null: the window still opens and its pages do
        // nothing.
        if (AppServices.Service is null)
            MessageBox.Show("档案服务启动失败，详情见 %APPDATA%\\Lanvetec\\logs 下的日志。",
                AppConfig.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        new MainWindow().Show();
    }
}
