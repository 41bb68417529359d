/*
 * Builds the task and AI-usage lists behind a WPF view from the application service. RefreshAsync
 * clears both observable collections, loads recent tasks and then usage records, and maps each
 * record to a display-ready row with preformatted text and a status brush. Once both lists are
 * filled, it sets the HasTasks and HasUsage flags. The other row types here are plain init-only
 * shapes with no logic of their own.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanvetec.App.Services;

namespace Lanvetec.App.ViewModels;

/// <summary>
/// One usage record, already formatted for display. Its init-only properties mean a row stays as
/// built, so a refresh replaces rows rather than editing them.
/// </summary>
public sealed class UsageRowVM
{
    public string TimeText { get; init; } = "";
    public string Operation { get; init; } = "";
    public string Model { get; init; } = "";
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public string CostText { get; init; } = "";
    public string StatusText { get; init; } = "";
    public Brush StatusBrush { get; init; } = Brushes.Gray;
    public long LatencyMs { get; init; }
}

public sealed class SupportRowVM
{
    public string Label { get; init; } = "";
    public string SupportText { get; init; } = "";
    public string Note { get; init; } = "";
}

public sealed class CreditRowVM
{
    public string TimeText { get; init; } = "";
    public string FeatureText { get; init; } = "";
    public string ReasonText { get; init; } = "";
    public string DeltaText { get; init; } = "";
    public Brush DeltaBrush { get; init; } = Brushes.Gray;
    public string BalanceText { get; init; } = "";
    public string CostText { get; init; } = "";
}

public sealed class StudioLedgerRowVM
{
    public string TimeText { get; init; } = "";
    public string FeatureText { get; init; } = "";
    public string DeltaText { get; init; } = "";
    public bool IsPositive { get; init; }
}

public partial class TasksViewModel : ObservableObject, IRefreshable
{
    /// <summary>
    /// Both collections are get-only, so bindings keep the same instances while RefreshAsync clears
    /// and refills them.
    /// </summary>
    public ObservableCollection<TaskRowVM> Tasks { get; } = new();
    public ObservableCollection<UsageRowVM> Usage { get; } = new();

    /// <summary>
    /// These flags are set only at the end of RefreshAsync, so they keep their previous values
    /// while the lists are reloading.
    /// </summary>
    [ObservableProperty] private bool _hasTasks;
    [ObservableProperty] private bool _hasUsage;

    public async Task RefreshAsync()
    {
        var svc = AppServices.Service;
        // Without a service this returns before clearing anything, so the existing rows and flags
        // stay as they were.
        if (svc is null) return;

        Tasks.Clear();
        Usage.Clear();

        var tasks = await svc.GetRecentTasksAsync(30);
        foreach (var t in tasks)
        {
            // A null Title falls back to TaskType. Any status other than the three named ones gets
            // the in-progress label. CANCELLED has no brush case of its own, so it gets the same
            // brush as in-progress.
            Tasks.Add(new TaskRowVM
            {
                Title = t.Title ?? t.TaskType,
                StatusText = t.Status switch
                {
                    "SUCCEEDED" => "完成",
                    "FAILED" => "失败",
                    "CANCELLED" => "已取消",
                    _ => "进行中"
                },
                StatusBrush = t.Status switch
                {
                    "SUCCEEDED" => new SolidColorBrush(Color.FromRgb(0x16, 0xa3, 0x4a)),
                    "FAILED" => new SolidColorBrush(Color.FromRgb(0xdc, 0x26, 0x26)),
                    _ => new SolidColorBrush(Color.FromRgb(0xd9, 0x77, 0x06))
                },
                TimeText = t.CreatedAt.ToString("MM-dd HH:mm"),
                Detail = t.ErrorMessage
            });
        }

        var usage = await svc.GetAiUsageAsync(100);
        foreach (var u in usage)
        {
            // A positive cost is shown with four decimals, so 0.01234 becomes "¥0.0123". A zero or
            // negative cost is shown as "¥0".
            Usage.Add(new UsageRowVM
            {
                TimeText = u.CreatedAt.ToString("MM-dd HH:mm:ss"),
                Operation = u.Operation,
                Model = u.Model,
                InputTokens = u.InputTokens,
                OutputTokens = u.OutputTokens,
                CostText = u.EstimatedCostCny > 0 ? $"¥{u.EstimatedCostCny:F4}" : "¥0",
                StatusText = u.Success ? "成功" : "失败",
                StatusBrush = u.Success
                    ? new SolidColorBrush(Color.FromRgb(0x16, 0xa3, 0x4a))
                    : new SolidColorBrush(Color.FromRgb(0xdc, 0x26, 0x26)),
                LatencyMs = u.LatencyMs
            });
        }

        // Both flags are computed only after both loads have finished.
        HasTasks = Tasks.Count > 0;
        HasUsage = Usage.Count > 0;
    }
}
