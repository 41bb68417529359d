/*
 * Code-behind for the form-filling page; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Lanvetec.App.Views;

/// <summary>智能填表页：选文件、分析进度、逐项确认与补充、预览生成、保存建议（DataContext 是 FillViewModel）。</summary>
public partial class FillView : UserControl
{
    public FillView() => InitializeComponent();
}
