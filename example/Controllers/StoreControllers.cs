// The example store (nopCommerce's part): the store front and the checkout, calling the payment method as nopCommerce does.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace Example.Controllers;

/// <summary>The store front: the cart and the working currency</summary>
public class HomeController : Controller
{
    public IActionResult Index() => View();

    [HttpPost]
    public async Task<IActionResult> Currency(int currencyId, [FromServices] IWorkContext workContext)
    {
        (await workContext.GetCurrentCustomerAsync()).CurrencyId = currencyId;
        // The new currency id is set on the customer object that the work context returns; the
        // redirect goes back to the posting page, or to the home page when the request has no
        // Referer header.
        return Redirect(Request.Headers.Referer.FirstOrDefault() ?? "/");
    }
}

/// <summary>
/// What the payment step shows: warnings from validation or payment, the plug-in's additional fee
/// for the cart, and the cart total.
/// </summary>
public record PaymentInfoPageModel(IList<string> Warnings, decimal PaymentFee, decimal OrderTotal);

/// <summary>The checkout's payment step and order placement, as nopCommerce's checkout calls the payment method</summary>
public class CheckoutController : Controller
{
    /// <summary>
    /// An app-relative path, so CheckoutController and OnePageCheckoutController render the same
    /// view.
    /// </summary>
    private const string PaymentInfoView = "~/PaymentInfo.cshtml";
    private readonly IPaymentMethod _paymentMethod;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IRepository<Order> _orderRepository;

    public CheckoutController(IPaymentMethod paymentMethod, IWorkContext workContext, IStoreContext storeContext,
        IShoppingCartService shoppingCartService, IOrderTotalCalculationService orderTotalCalculationService,
        IGenericAttributeService genericAttributeService, IRepository<Order> orderRepository)
    {
        _paymentMethod = paymentMethod;
        _workContext = workContext;
        _storeContext = storeContext;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _genericAttributeService = genericAttributeService;
        _orderRepository = orderRepository;
    }

    /// <summary>
    /// The current customer's shopping cart in the current store, rebuilt on each request by both
    /// payment-step actions.
    /// </summary>
    private async Task<IList<ShoppingCartItem>> GetCartAsync() => await _shoppingCartService.GetShoppingCartAsync(
        await _workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, (await _storeContext.GetCurrentStoreAsync()).Id);

    private async Task<IActionResult> PaymentInfoViewAsync(IList<ShoppingCartItem> cart, IList<string> warnings)
    {
        // An empty cart goes to the home page before any total or fee is computed, so no action
        // renders the payment form for an empty cart; a null cart total is shown as zero.
        if (!cart.Any())
            return Redirect("/");
        var orderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal ?? decimal.Zero;
        return View(PaymentInfoView, new PaymentInfoPageModel(warnings, await _paymentMethod.GetAdditionalHandlingFeeAsync(cart), orderTotal));
    }

    public async Task<IActionResult> PaymentInfo()
    {
        // the payment method step: the plug-in is the store's payment method
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(),
            NopCustomerDefaults.SelectedPaymentMethodAttribute, _paymentMethod.PluginDescriptor.SystemName, (await _storeContext.GetCurrentStoreAsync()).Id);
        return await PaymentInfoViewAsync(await GetCartAsync(), new List<string>());
    }

    [HttpPost, ActionName("PaymentInfo")]
    public async Task<IActionResult> PaymentInfoPost(IFormCollection form)
    {
        var cart = await GetCartAsync();
        var warnings = await _paymentMethod.ValidatePaymentFormAsync(form);
        // The form is validated before anything is charged; warnings re-render the step, and an
        // empty cart falls through to the home-page redirect in PaymentInfoViewAsync.
        if (warnings.Any() || !cart.Any())
            return await PaymentInfoViewAsync(cart, warnings);

        // The plug-in builds the request from the posted form, then the controller fills in the
        // customer, the store, a new order GUID and the cart total, so none of these come from the
        // browser.
        var request = await _paymentMethod.GetPaymentInfoAsync(form);
        request.CustomerId = (await _workContext.GetCurrentCustomerAsync()).Id;
        request.StoreId = (await _storeContext.GetCurrentStoreAsync()).Id;
        request.OrderGuid = Guid.NewGuid();
        request.OrderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal ?? decimal.Zero;
        var result = await _paymentMethod.ProcessPaymentAsync(request);
        // A failed payment re-renders the step with the processor's errors, and no order is
        // written.
        if (!result.Success)
            return await PaymentInfoViewAsync(cart, result.Errors);

        // The currency code and rate in effect now are copied onto the order, so a later change to
        // the currency's rate leaves what the order recorded unchanged.
        var currency = await _workContext.GetWorkingCurrencyAsync();
        var order = new Order
        {
            OrderGuid = request.OrderGuid,
            StoreId = request.StoreId,
            CustomerId = request.CustomerId,
            PaymentMethodSystemName = _paymentMethod.PluginDescriptor.SystemName,
            CustomerCurrencyCode = currency.CurrencyCode,
            CurrencyRate = currency.Rate,
            OrderTotal = request.OrderTotal,
            PaymentStatus = result.NewPaymentStatus,
            AuthorizationTransactionId = result.AuthorizationTransactionId,
            AuthorizationTransactionResult = result.AuthorizationTransactionResult,
            CaptureTransactionId = result.CaptureTransactionId,
            CaptureTransactionResult = result.CaptureTransactionResult
        };
        // The order is inserted only after ProcessPaymentAsync has succeeded, with the status and
        // authorization or capture ids taken from its result.
        await _orderRepository.InsertAsync(order);
        return View("~/Views/Checkout/Completed.cshtml", order);
    }
}

/// <summary>Stands for a one-page checkout plug-in: the same steps under another controller name</summary>
public class OnePageCheckoutController : CheckoutController
{
    /// <summary>
    /// Only the controller name differs: the same steps run under the /OnePageCheckout routes, and
    /// the payment form reports onePage as true there.
    /// </summary>
    public OnePageCheckoutController(IPaymentMethod paymentMethod, IWorkContext workContext, IStoreContext storeContext,
        IShoppingCartService shoppingCartService, IOrderTotalCalculationService orderTotalCalculationService,
        IGenericAttributeService genericAttributeService, IRepository<Order> orderRepository)
        : base(paymentMethod, workContext, storeContext, shoppingCartService, orderTotalCalculationService, genericAttributeService, orderRepository)
    {
    }
}
