namespace Lanvetec.App.Services;

/// <summary>页面再次显示时由主窗口调用，重新读取服务端数据。</summary>
public interface IRefreshable
{
    /// <summary>
    /// MainWindow logs and shows exceptions thrown here. They are not swallowed.
    /// </summary>
    Task RefreshAsync();
}
