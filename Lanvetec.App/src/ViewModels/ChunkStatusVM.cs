/*
 * Holds one indexed chunk's display state for data binding. Set maps a state keyword to a symbol,
 * a label and one true flag among running, done and failed, and formats elapsed time.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanvetec.App.ViewModels;

public sealed partial class ChunkStatusVM : ObservableObject
{
    public int Index { get; init; }

    [ObservableProperty] private string _rangeText = "";
    [ObservableProperty] private string _stateText = "等待中";
    [ObservableProperty] private string _stateSymbol = "○";
    [ObservableProperty] private string _elapsedText = "";
    [ObservableProperty] private string _errorText = "";

    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private bool _isFailed;
    [ObservableProperty] private bool _isRunning;

    public void Set(string state, string? message = null, long elapsedMs = 0)
    {
        // An unrecognised state leaves every field except ElapsedText unchanged. Only "failed"
        // writes ErrorText, so other states keep the previous error.
        switch (state)
        {
            case "running":
                StateSymbol = "…"; StateText = "处理中";
                IsRunning = true; IsDone = false; IsFailed = false;
                break;
            case "retrying":
                StateSymbol = "↻"; StateText = message ?? "重试中";
                IsRunning = true; IsDone = false; IsFailed = false;
                break;
            case "done":
                StateSymbol = "✓"; StateText = "完成";
                IsRunning = false; IsDone = true; IsFailed = false;
                break;
            case "failed":
                StateSymbol = "✗"; StateText = "未理解";
                IsRunning = false; IsDone = false; IsFailed = true;
                ErrorText = message ?? "";
                break;
        }
        // Zero or negative elapsed time keeps the earlier text. For example, 12400 ms gives 12.4,
        // which F0 formats as "12".
        if (elapsedMs > 0) ElapsedText = $"{elapsedMs / 1000.0:F0} 秒";
    }
}
