// The example store (nopCommerce's part): the admin pages the plug-in links to or relies on.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;

namespace Example.Areas.Admin.Controllers;

/// <summary>The plug-in list (install, uninstall), the store scope and the system warnings</summary>
[Area(AreaNames.ADMIN)]
public class CommonController : Controller
{
    /// <summary>
    /// The payment method that the container supplies; the plug-in list shows, installs and
    /// uninstalls this instance only.
    /// </summary>
    private readonly IPaymentMethod _paymentMethod;

    public CommonController(IPaymentMethod paymentMethod)
    {
        _paymentMethod = paymentMethod;
    }

    public IActionResult Index() => View(_paymentMethod);

    [HttpPost]
    public async Task<IActionResult> Install()
    {
        // Redirecting after the POST sends the browser back to the list with a GET, so reloading
        // the page does not install again.
        await _paymentMethod.InstallAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall()
    {
        await _paymentMethod.UninstallAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public async Task<IActionResult> StoreScope(int storeId, string returnUrl, [FromServices] IWorkContext workContext,
        [FromServices] IGenericAttributeService genericAttributeService)
    {
        // The scope is a generic attribute on the current customer, not a setting, so each admin
        // has their own; the tests post storeId 0 to return to all stores.
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(),
            NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, storeId);
        // Url.IsLocalUrl is false for null, empty and absolute URLs, so only a path on this site
        // is followed; anything else lands on /Admin.
        return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/Admin");
    }

    public async Task<IActionResult> Warnings([FromServices] IEnumerable<IConsumer<SystemWarningCreatedEvent>> consumers)
    {
        // One event object goes to each consumer in turn, so whatever every consumer adds ends up
        // in the one SystemWarnings list that the view renders.
        var warningEvent = new SystemWarningCreatedEvent();
        foreach (var consumer in consumers)
            await consumer.HandleEventAsync(warningEvent);
        return View(warningEvent.SystemWarnings);
    }
}

/// <summary>The orders, with capture, refund, partial refund and void as nopCommerce's order processing calls them</summary>
[Area(AreaNames.ADMIN)]
public class OrderController : Controller
{
    private readonly IPaymentMethod _paymentMethod;
    private readonly IRepository<Order> _orderRepository;
    private readonly INotificationService _notificationService;

    public OrderController(IPaymentMethod paymentMethod, IRepository<Order> orderRepository, INotificationService notificationService)
    {
        _paymentMethod = paymentMethod;
        _orderRepository = orderRepository;
        _notificationService = notificationService;
    }

    /// <summary>
    /// Newest order first, with all rows loaded at once; each order operation below renders this
    /// same page afterwards.
    /// </summary>
    public IActionResult List() => View(nameof(List), _orderRepository.Table.OrderByDescending(order => order.Id).ToList());

    /// <summary>A result with errors fails the operation, as nopCommerce's order processing treats it</summary>
    private static T Checked<T>(T result) where T : PaymentResult =>
        result.Success ? result : throw new NopException(string.Join(" ", result.Errors));

    /// <summary>
    /// Finds the order, lets the lambda call the payment method and update the order, then posts a
    /// success or error notification and re-renders the list. Any exception becomes an error
    /// notification rather than an error page, including a missing order and a failed result thrown
    /// by Checked.
    /// </summary>
    private async Task<IActionResult> ProcessAsync(int id, string operation, Func<Order, Task> process)
    {
        var order = _orderRepository.Table.FirstOrDefault(o => o.Id == id);
        try
        {
            await process(order ?? throw new NopException($"Order #{id} not found"));
            // PaymentStatus is read after the lambda has run, so the message shows the status the
            // operation set, for example "Refund of order #3: Refunded".
            _notificationService.SuccessNotification($"{operation} of order #{id}: {order.PaymentStatus}");
        }
        catch (Exception exception)
        {
            _notificationService.ErrorNotification($"{operation} of order #{id} failed: {exception.Message}");
        }
        return List();
    }

    [HttpPost]
    public Task<IActionResult> Capture(int id) => ProcessAsync(id, "Capture", async order =>
    {
        // Checked throws before either field is assigned, so a failed capture leaves the order
        // unchanged.
        var result = Checked(await _paymentMethod.CaptureAsync(new CapturePaymentRequest { Order = order }));
        order.CaptureTransactionId = result.CaptureTransactionId;
        order.PaymentStatus = result.NewPaymentStatus;
    });

    [HttpPost]
    public Task<IActionResult> Refund(int id) => ProcessAsync(id, "Refund", async order =>
    {
        var result = Checked(await _paymentMethod.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = order.OrderTotal }));
        order.RefundedAmount += order.OrderTotal;
        order.PaymentStatus = result.NewPaymentStatus;
    });

    [HttpPost]
    public Task<IActionResult> PartialRefund(int id, decimal amount) => ProcessAsync(id, "Partial refund", async order =>
    {
        var result = Checked(await _paymentMethod.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = true }));
        // Worked case: a total of 49.99 refunded as 20 and then 29.99. After the first part
        // RefundedAmount is 20, which is not 49.99, so the method's status is kept. After the
        // second part it is exactly 49.99, so a PartiallyRefunded result is stored as Refunded.
        // The comparison is exact decimal equality.
        order.RefundedAmount += amount;
        // fully refunded by parts: Refunded
        order.PaymentStatus = order.RefundedAmount == order.OrderTotal && result.NewPaymentStatus == PaymentStatus.PartiallyRefunded
            ? PaymentStatus.Refunded
            : result.NewPaymentStatus;
    });

    /// <summary>
    /// A void changes only the status; the transaction ids stay as they were.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> Void(int id) => ProcessAsync(id, "Void", async order =>
        order.PaymentStatus = Checked(await _paymentMethod.VoidAsync(new VoidPaymentRequest { Order = order })).NewPaymentStatus);
}

/// <summary>The system log (ILogger's entries)</summary>
[Area(AreaNames.ADMIN)]
public class LogController : Controller
{
    public IActionResult List([FromServices] IRepository<Log> logRepository) =>
        View(logRepository.Table.OrderByDescending(log => log.Id).ToList());
}
