using System.Windows;

namespace Lanvetec.App.Services;

/// <summary>把代码送到 WPF 界面线程（Dispatcher）上执行。</summary>
public static class UiThread
{
    /// <summary>
    /// Posts the action without waiting. On the UI thread itself, or when there is no Application
    /// (shutdown), the action runs at once.
    /// </summary>
    public static void Run(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Runs the action on the UI thread; the task completes when it has run, and an exception it
    /// throws reaches the awaiting caller.
    /// </summary>
    public static Task RunAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(action).Task;
    }
}
