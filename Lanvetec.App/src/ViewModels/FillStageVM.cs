/*
 * One analysis stage as the progress page shows it; the generated State property raises change
 * notifications, so bindings follow each transition.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanvetec.App.ViewModels;

/// <summary>分析进度页的一个阶段（1 读取文件 … 7 完成检查）。</summary>
public sealed partial class FillStageVM : ObservableObject
{
    public int Index { get; init; }
    public string Label { get; init; } = "";
    /// <summary>"waiting" | "running" | "done".</summary>
    [ObservableProperty] private string _state = "waiting";
}
