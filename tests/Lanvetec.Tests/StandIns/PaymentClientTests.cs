using Lanvetec.Infrastructure.Payment;
using Lanvetec.StandIns;
using Xunit;

namespace Lanvetec.Tests.StandIns;

public sealed class PaymentClientTests
{
    [Fact]
    public async Task Order_created_through_the_client_reads_back_unpaid()
    {
        await using var server = StandInServer.Start(0, "demo", "demo-pass");
        var client = new AlipayPaymentClient(StandInServer.BaseUrl(server));

        var product = await client.GetProductAsync("lanvetec_payment_test");
        var order = await client.CreateOrderAsync(product.ProductCode, "device-1");

        Assert.Equal("created", order.Status);
        var queried = await client.QueryOrderAsync(order.OrderId);
        // Only "paid" is ruled out, so any other unpaid status the server reports passes.
        Assert.NotEqual("paid", queried.Status);
        Assert.Null(queried.Benefit);
        var missing = await Assert.ThrowsAsync<PaymentApiException>(() => client.GetOrderAsync("no-such-order"));
        Assert.Equal("ORDER_NOT_FOUND", missing.Code);
    }
}
