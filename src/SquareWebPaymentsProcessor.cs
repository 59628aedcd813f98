using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SquareWebPayments.Domain;
using MelveVo.Plugin.Payments.SquareWebPayments.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.SquareWebPayments;

/// <summary>
/// Represents the Square web payments
/// </summary>
public class SquareWebPaymentsProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
{
    #region Fields

    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly PaymentSettings _paymentSettings;
    private readonly SquarePaymentManager _squarePaymentManager;
    private readonly SquareWebPaymentsSettings _squarePaymentSettings;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Copied once when the instance is built, so a later change to showDebugInfo takes effect only
    /// for instances created after the change.
    /// </summary>
    private readonly bool _showDebugInfo;
    private ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public SquareWebPaymentsProcessor(ILocalizationService localizationService,
         ISettingService settingService,
         IGenericAttributeService genericAttributeService,
         IOrderTotalCalculationService orderTotalCalculationService,
         IWorkContext workContext,
     IStoreContext storeContext,
         IWebHelper webHelper,
         PaymentSettings paymentSettings,
         SquarePaymentManager squarePaymentManager,
         SquareWebPaymentsSettings squarePaymentSettings,
         IHttpContextAccessor httpContextAccessor)
    {
        _localizationService = localizationService;
        _settingService = settingService;
        _genericAttributeService = genericAttributeService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _paymentSettings = paymentSettings;
        _squarePaymentManager = squarePaymentManager;
        _squarePaymentSettings = squarePaymentSettings;
        _httpContextAccessor = httpContextAccessor;
        _showDebugInfo = _squarePaymentSettings.showDebugInfo;
        _zendatraLogger = new ZENDATRALogger(_showDebugInfo);
    }

    #endregion
        
    #region Methods

    /// <summary>
    /// Messages are dropped unless debug output was enabled when this instance was built and a
    /// logger exists.
    /// </summary>
    private async Task LogAsync(string message)
    {
        if (_showDebugInfo == true)
        {
            if (_zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);            
            }
        }        
    }

    /// <summary>
    /// Process a payment
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>Process payment result</returns>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        if (processPaymentRequest == null)
            throw new ArgumentException(nameof(processPaymentRequest));
        
        // Always passes false; recurring payments never reach this path because
        // ProcessRecurringPaymentAsync returns an error instead.
        return await ProcessPaymentAsync(processPaymentRequest, false);
    }

    /// <summary>
    /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
    /// </summary>
    /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
    public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        // It's not a redirection payment method. So there is nothing to do
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a value indicating whether payment method should be hidden during checkout
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the result. True - hide; false - display.
    /// </returns>
    public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Gets additional handling fee
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the additional handling fee
    /// </returns>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        // AdditionalFeePercentage decides whether AdditionalFee is read as a fixed amount or as a
        // percentage of the cart.
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
            _squarePaymentSettings.AdditionalFee, _squarePaymentSettings.AdditionalFeePercentage);
    }

    /// <summary>
    /// Captures payment
    /// </summary>
    /// <param name="capturePaymentRequest">Capture payment request</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the capture payment result
    /// </returns>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        if (capturePaymentRequest is null)
            throw new ArgumentException(nameof(capturePaymentRequest));
        // This class sets AuthorizationTransactionId only when TransactMode is Authorize, and the
        // same id is reported back as the capture id.
        var transactionId = capturePaymentRequest.Order.AuthorizationTransactionId;
        var response = await _squarePaymentManager.CaptureTransactionAsync(transactionId, capturePaymentRequest.Order.StoreId);

        // A null response and a false ResponseValue both throw, so the order is marked Paid only
        // after the manager confirms success.
        if (response?.ResponseValue != true)
            throw new NopException(response?.Error);

        return new CapturePaymentResult
        {
            NewPaymentStatus = PaymentStatus.Paid,
            CaptureTransactionId = transactionId
        };
    }

    /// <summary>
    /// Refunds a payment
    /// </summary>
    /// <param name="refundPaymentRequest">Request</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the result
    /// </returns>
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        if (refundPaymentRequest is null)
            throw new ArgumentException(nameof(refundPaymentRequest));

        // The manager receives the whole request, amount included; the IsPartialRefund flag only
        // chooses the status set below.
        var response = await _squarePaymentManager.CreateRefundAsync(refundPaymentRequest);

        if (response?.ResponseValue != true)
            throw new NopException(response?.Error);

        return new RefundPaymentResult
        {
            NewPaymentStatus = refundPaymentRequest.IsPartialRefund
                ? PaymentStatus.PartiallyRefunded
                : PaymentStatus.Refunded
        };
    }

    /// <summary>
    /// Voids a payment
    /// </summary>
    /// <param name="voidPaymentRequest">Request</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the result
    /// </returns>
    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        if (voidPaymentRequest is null)
            throw new ArgumentException(nameof(voidPaymentRequest));

        // Like capture, this uses the authorization id, which ProcessPaymentAsync fills only in
        // Authorize mode.
        var response = await _squarePaymentManager.VoidTransactionAsync(voidPaymentRequest.Order.AuthorizationTransactionId, voidPaymentRequest.Order.StoreId);

        if (response?.ResponseValue != true)
            throw new NopException(response?.Error);

        return new VoidPaymentResult
        {
            NewPaymentStatus = PaymentStatus.Voided
        };
    }

    /// <summary>
    /// Process recurring payment
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the process payment result
    /// </returns>
    public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // Returns an error result rather than throwing, so the message can be shown to the
        // customer.
        return Task.FromResult(new ProcessPaymentResult { Errors = new[] { "Recurring payment not supported" } });
    }

    /// <summary>
    /// Cancels a recurring payment
    /// </summary>
    /// <param name="cancelPaymentRequest">Request</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the cancel recurring payment result
    /// </returns>
    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        if (cancelPaymentRequest == null)
            throw new ArgumentException(nameof(cancelPaymentRequest));

        return Task.FromResult(new CancelRecurringPaymentResult { Errors = new[] { "Recurring payment not supported" } });
    }

    /// <summary>
    /// Gets a value indicating whether customers can re-post payment method to gateway
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the result
    /// </returns>
    public Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Validate payment form
    /// </summary>
    /// <param name="form">The parsed form values</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the list of validating errors
    /// </returns>
    public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        if (form is null)
            throw new ArgumentException(nameof(form));

        // A non-empty Errors field becomes one validation error holding its whole text; a missing
        // or empty field means no errors.
        if (form.TryGetValue(nameof(SquarePaymentErrorResponse.Errors), out var errorsString) && !StringValues.IsNullOrEmpty(errorsString))
        {
            if (_showDebugInfo)
                await LogAsync($"Payment form validation error: {errorsString.ToString()}");

            return new List<string>
            {
                errorsString.ToString()
            };
        }

        return new List<string>();
    }

    /// <summary>
    /// Get payment information
    /// </summary>
    /// <param name="form">The parsed form values</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the payment info holder
    /// </returns>
    public async Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        if (form is null)
            throw new ArgumentException(nameof(form));

        // The request holds no payment data; the tokens travel through the session and customer
        // attributes and are read back in ProcessPaymentAsync.
        var paymentRequest = new ProcessPaymentRequest();

        //Get payment token
        if (form.TryGetValue(nameof(SquarePaymentToken.Token), out var token) && !StringValues.IsNullOrEmpty(token))
        {
            // Kept in the session and also in a customer attribute scoped to the current store, so
            // payment can still find it when the session is missing.
            _httpContextAccessor.HttpContext?.Session.Set(SquarePaymentDefaults.PaymentToken, token.ToString());
            await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(),
                SquarePaymentDefaults.PaymentToken, token.ToString(), (await _storeContext.GetCurrentStoreAsync()).Id);

            if (_showDebugInfo)
                await LogAsync($"Token: {token}");
        }

        // Verification code
        if (form.TryGetValue(nameof(SquarePaymentToken.VerificationToken), out var verificationToken) && !StringValues.IsNullOrEmpty(verificationToken))
        {
            // An empty verification token saves nothing, so a value stored earlier stays in place
            // until RemoveTokenAsync clears it.
            _httpContextAccessor.HttpContext?.Session.Set(SquarePaymentDefaults.VerificationToken, verificationToken.ToString());
            await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(),
                SquarePaymentDefaults.VerificationToken, verificationToken.ToString(), (await _storeContext.GetCurrentStoreAsync()).Id);

            if (_showDebugInfo)
                await LogAsync($"VerificationToken: {verificationToken}");
        } 

        return paymentRequest;
    }

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // Concatenated directly, so the store location must end with a slash.
        return $"{_webHelper.GetStoreLocation()}Admin/SquareWebPaymentsSettings/Configure";
    }

    /// <summary>
    /// Gets the name of a view component for displaying plugin in public store ("payment info" checkout step)
    /// </summary>
    /// <returns>View component name</returns>
    public string GetPublicViewComponentName()
    {
        // Must match the name of the payment view component.
        return "SquareWebPaymentsPayment";
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether capture is supported
    /// </summary>
    public bool SupportCapture => true;

    /// <summary>
    /// Gets a value indicating whether partial refund is supported
    /// </summary>
    public bool SupportPartiallyRefund => true;

    /// <summary>
    /// Gets a value indicating whether refund is supported
    /// </summary>
    public bool SupportRefund => true;

    /// <summary>
    /// Gets a value indicating whether void is supported
    /// </summary>
    public bool SupportVoid => true;

    /// <summary>
    /// Gets a recurring payment type of payment method
    /// </summary>
    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    /// <summary>
    /// Gets a payment method type
    /// </summary>
    public PaymentMethodType PaymentMethodType => PaymentMethodType.Standard;

    /// <summary>
    /// Gets a value indicating whether we should display a payment information page for this plugin
    /// </summary>
    public bool SkipPaymentInfo => false;

    /// <summary>
    /// Gets a payment method description that will be displayed on checkout pages in the public store
    /// </summary>
    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.MelveVo.SquareWebPayments.PaymentMethodDescription");
    }

    /// <summary>
    /// Get widget zones where this widget should be rendered
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the widget zones
    /// </returns>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // Only this zone is returned; the widget name below ignores the zone passed in.
        return Task.FromResult<IList<string>>(new List<string>{ PublicWidgetZones.BodyEndHtmlTagBefore });
    }

    /// <summary>
    /// Gets a name of a view component for displaying widget
    /// </summary>
    /// <param name="widgetZone">Name of the widget zone</param>
    /// <returns>View component name</returns>
    public string GetWidgetViewComponentName(string widgetZone)
    {
        return "SquareWebPaymentsLibrary";
    }

    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    public bool HideInWidgetList => true;

    #endregion

    #region Install / Uninstall

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        // Locale resources go in first; settings follow.
        await InstallLocaleResources.InstallAsync();

        //settings
        await _settingService.SaveSettingAsync(new SquareWebPaymentsSettings
        {
            TransactMode = TransactMode.AuthorizeAndCapture,
            SerialNumber = string.Empty,
            AdditionalFee = decimal.Zero,
            showDebugInfo = false,
        });

        //configure payment settings
        if (!_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            // The Contains check keeps reinstalls from adding a duplicate system name.
            _paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_paymentSettings);
        }

        //configure widget settings
        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(widgetSettings);
        }

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        await InstallLocaleResources.UnInstallAsync("Square");

        //settings
        await _settingService.DeleteSettingAsync<SquareWebPaymentsSettings>();

        //configure payment settings
        if (_paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            // Removed only if present, and saved only when something changed.
            _paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_paymentSettings);
        }

        //configure widgets settings
        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(widgetSettings);
        }

        

    await base.UninstallAsync();
    }

    #endregion

    #region Utilities

    /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <param name="isRecurringPayment">Is recurring payment</param>
        /// <returns>Process payment result</returns>
        private async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest, bool isRecurringPayment)
        {
            // Starts as Pending; a failed call returns with this status and an added error.
            var processPaymentResult = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };

            // The session is tried first, then the customer attribute for the current store; null
            // is passed on if neither holds a token.
            var paymentToken = _httpContextAccessor?.HttpContext?.Session?.Get<string>(SquarePaymentDefaults.PaymentToken);
            if (string.IsNullOrWhiteSpace(paymentToken))
            {
                var customer = await _workContext.GetCurrentCustomerAsync();
                var selectedStore = await _storeContext.GetCurrentStoreAsync();

                paymentToken = await _genericAttributeService.GetAttributeAsync<string>(customer,
                    SquarePaymentDefaults.PaymentToken, selectedStore.Id);
            }

            var verificationToken = _httpContextAccessor?.HttpContext?.Session?.Get<string>(SquarePaymentDefaults.VerificationToken);
            if (string.IsNullOrWhiteSpace(verificationToken))
            {
                var customer = await _workContext.GetCurrentCustomerAsync();
                var selectedStore = await _storeContext.GetCurrentStoreAsync();

                verificationToken = await _genericAttributeService.GetAttributeAsync<string>(customer,
                    SquarePaymentDefaults.VerificationToken, selectedStore.Id);
            }

            // The tokens are passed as found, possibly null or empty; the manager returns either a
            // payment or a failure reason.
            var (payment, failureReason) = await _squarePaymentManager.CreatePaymentAsync(processPaymentRequest, isRecurringPayment, paymentToken, verificationToken);

            //process payment response
            if (payment == null)
            {
                // An error is added even when failureReason is null, so the result never reports
                // success without a payment.
                processPaymentResult.AddError(failureReason ?? string.Empty);
                return processPaymentResult;
            }

            // The Square status text is stored as the transaction result for whichever mode
            // applies below.
            var transactionResult = $"{payment.Status}";

            // The manager maps the Square status to a nop payment status, replacing the Pending
            // value set above.
            processPaymentResult.NewPaymentStatus = _squarePaymentManager.GetPaymentStatus(payment.Status);

            // Only one id pair is filled. With a TransactMode other than these two, both pairs
            // stay empty.
            if (_squarePaymentSettings.TransactMode == TransactMode.Authorize)
            {
                processPaymentResult.AuthorizationTransactionId = payment.Id;
                processPaymentResult.AuthorizationTransactionResult = transactionResult;
            }

            if (_squarePaymentSettings.TransactMode == TransactMode.AuthorizeAndCapture)
            {
                processPaymentResult.CaptureTransactionId = payment.Id;
                processPaymentResult.CaptureTransactionResult = transactionResult;
            }

            // Tokens are cleared only after a payment comes back; on failure they stay for a
            // retry.
            await RemoveTokenAsync();
            return processPaymentResult;
        }

    /// <summary>
    /// Remove the payment token for the current user
    /// </summary>
    private async Task RemoveTokenAsync()
    {
        var selectedStore = await _storeContext.GetCurrentStoreAsync();

        //get current user
        var customer = await _workContext.GetCurrentCustomerAsync();

        _httpContextAccessor?.HttpContext?.Session?.Remove(SquarePaymentDefaults.PaymentToken);
        _httpContextAccessor?.HttpContext?.Session?.Remove(SquarePaymentDefaults.VerificationToken);

        // All customer attributes are loaded, then filtered here by store and by key, ignoring
        // case.
        var attributes = await _genericAttributeService.GetAttributesForEntityAsync(customer.Id, "Customer");

        foreach (var attribute in attributes)
        {
            // Token attributes saved for other stores are left untouched.
            if (attribute.StoreId != selectedStore.Id)
                continue;

            if (attribute.Key.Equals(SquarePaymentDefaults.PaymentToken, StringComparison.InvariantCultureIgnoreCase) ||
                attribute.Key.Equals(SquarePaymentDefaults.VerificationToken, StringComparison.InvariantCultureIgnoreCase))
                await _genericAttributeService.DeleteAttributeAsync(attribute);
        }
    }
        #endregion
    }
