/*
 * Exercises capture, partial refund, void and the debug log of the Square payment plug-in through
 * the shared store's admin endpoints. Each test checks the response text and also the payment as
 * Square reports it.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using Xunit;

namespace Tests;

[Collection(nameof(StoreFixture))]
public class OrderTests(StoreFixture store)
{
    private async Task<Order> PlaceAuthorizedOrderAsync()
    {
        // TransactModeId 1 replaces the fixture's default of 2; the tests below rely on the order
        // placed then carrying an AuthorizationTransactionId that can still be captured or voided.
        await store.ConfigureAsync(("TransactModeId", "1"));
        return (await store.PlaceOrderAsync()).Order;
    }

    private Task<string> OperateAsync(string operation, Order order, params (string, string)[] fields) =>
        StoreFixture.PostAsync(store.Browser(), $"/Admin/Order/{operation}/{order.Id}", fields);

    [Fact]
    public async Task AnAuthorizedOrderIsCapturedThenRefundedInParts()
    {
        var order = await PlaceAuthorizedOrderAsync();

        Assert.Contains($"Capture of order #{order.Id}: Paid", await OperateAsync("Capture", order));
        // Capture completes the same Square payment that was authorized, so both ids match.
        Assert.Equal(order.AuthorizationTransactionId, order.CaptureTransactionId);
        Assert.Contains($"Partial refund of order #{order.Id}: PartiallyRefunded", await OperateAsync("PartialRefund", order, ("amount", "10")));
        // The accepted refunds, 10 and then 39.99, add up to 49.99 (4999 cents). After the first
        // 10, only 39.99, shown as 3999, is left, so 40 is refused.
        Assert.Contains("failed: The refund amount must be greater than 0 and at most 3999.", await OperateAsync("PartialRefund", order, ("amount", "40")));
        Assert.Contains($"Partial refund of order #{order.Id}: Refunded", await OperateAsync("PartialRefund", order, ("amount", "39.99")));

        var payment = await StoreFixture.SquarePaymentAsync(order.CaptureTransactionId);
        Assert.Equal(("COMPLETED", 4999L), (payment.Status, payment.RefundedMoney.Amount.Value));
    }

    [Fact]
    public async Task AVoidedOrderCannotBeCaptured()
    {
        var order = await PlaceAuthorizedOrderAsync();

        Assert.Contains($"Void of order #{order.Id}: Voided", await OperateAsync("Void", order));
        Assert.Contains($"Capture of order #{order.Id} failed: Payment {order.AuthorizationTransactionId} is CANCELED: only an APPROVED payment can become COMPLETED.",
            await OperateAsync("Capture", order));
        Assert.Equal(PaymentStatus.Voided, order.PaymentStatus);
        Assert.Equal("CANCELED", (await StoreFixture.SquarePaymentAsync(order.AuthorizationTransactionId)).Status);
    }

    [Fact]
    public async Task ARefundOfAnAuthorizedPaymentVoidsIt()
    {
        var order = await PlaceAuthorizedOrderAsync();
        using var scope = store.Services.CreateScope();

        // The payment method is called directly with a bare order whose CaptureTransactionId is
        // the uncaptured authorization id. Refunding it in full must cancel the payment rather
        // than refund it.
        var result = await scope.ServiceProvider.GetRequiredService<IPaymentMethod>().RefundAsync(new RefundPaymentRequest
        {
            Order = new Order { StoreId = order.StoreId, CaptureTransactionId = order.AuthorizationTransactionId },
            AmountToRefund = order.OrderTotal
        });

        Assert.Equal(PaymentStatus.Refunded, result.NewPaymentStatus);
        Assert.Equal("CANCELED", (await StoreFixture.SquarePaymentAsync(order.AuthorizationTransactionId)).Status);
    }

    [Fact]
    public async Task TheDebugLogIsWrittenOnlyWhenOnThenDownloadedAndCleared()
    {
        const string logFile = "/Admin/SquareWebPaymentsSettings/GetLogFile";
        var client = store.Browser();
        await client.GetAsync("/Admin/SquareWebPaymentsSettings/ClearLogFile");
        // Configuring without showDebugInfo leaves debug logging off, so the order below writes no
        // log and the download only redirects.
        await store.ConfigureAsync();
        await store.PlaceOrderAsync();
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync(logFile)).StatusCode);

        await store.ConfigureAsync(("showDebugInfo", "true"));
        var (_, order) = await store.PlaceOrderAsync();
        var log = await client.GetAsync(logFile);
        Assert.Equal(("text/plain", "logs.txt"), (log.Content.Headers.ContentType.MediaType, log.Content.Headers.ContentDisposition.FileName));
        // The doubled braces are literal braces in the interpolated string. With the fixture's
        // TransactModeId 2, the logged payment is already COMPLETED under the order's capture id.
        Assert.Contains($"Payment Response: CreatePaymentResponse {{ Errors = , Payment = Payment {{ Id = {order.CaptureTransactionId}, Status = COMPLETED", await log.Content.ReadAsStringAsync());

        var cleared = await client.GetAsync("/Admin/SquareWebPaymentsSettings/ClearLogFile");
        Assert.Equal("/Admin/Log/List", cleared.Headers.Location.OriginalString);
        // Once the log is cleared, the download redirects to the log list, just as it did when no
        // log had been written.
        Assert.Equal("/Admin/Log/List", (await client.GetAsync(logFile)).Headers.Location.OriginalString);
    }
}
