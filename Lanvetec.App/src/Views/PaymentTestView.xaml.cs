/*
 * Code-behind for the payment test page; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Lanvetec.App.Views;

/// <summary>支付测试页：商品、创建订单、查询订单、状态（DataContext 是 PaymentTestViewModel）。</summary>
public partial class PaymentTestView : UserControl
{
    public PaymentTestView() => InitializeComponent();
}
