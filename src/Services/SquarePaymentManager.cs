/*
 * Connects a shop's checkout to the Square payments API: it builds a Square client from per-store
 * settings, turns a checkout request into a Square payment, lists the store's card-capable active
 * locations, and captures, voids or refunds existing payments. Each public operation loads
 * settings, creates a fresh client, calls the API, and passes any returned error list to
 * HandleErrors, which throws. Those exceptions are caught in the same method and turned into an
 * error string by GetMessageAsync, which also writes the error log. Results come back either as a
 * (value, error) tuple or as a PaymentResponse holding a value or an error. Amounts go to Square
 * in minor units, multiplied by 100 and truncated to int. Debug traces are written only when
 * showDebugInfo was set at construction.
 */
using MelveVo.Plugin.Payments.SquareWebPayments.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Square;
using Square.Exceptions;
using Square.Models;
using System.Text;

namespace MelveVo.Plugin.Payments.SquareWebPayments.Services
{
    public class SquarePaymentManager
    {
        /// <summary>
        /// Result wrapper for capture, void and refund. Success paths in this class set
        /// ResponseValue to true and leave Error null. Failure paths set only Error, so
        /// ResponseValue keeps its default of false. Callers should test Error rather than rely on
        /// ResponseValue alone.
        /// </summary>
        public class PaymentResponse<T>
        {
            public T ResponseValue { get; set; }
            public string Error { get; set; }
        }

        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly IAddressService _addressService;
        private readonly ICustomerService _customerService;
        private readonly ISettingService _settingService;
        private readonly ICurrencyService _currencyService;
        private readonly ILocalizationService _localizationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IProductService _productService;
        private readonly ILogger _logger;
        private readonly IWorkContext _workContext;
        private readonly CurrencySettings _currencySettings;
        /// <summary>
        /// Debug-only log sink, built in the constructor with the same flag that gates every call
        /// to LogMessageAsync.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// Read once from the injected settings when the instance is built, so a later change to
        /// the setting does not affect an instance that already exists.
        /// </summary>
        private readonly bool _showDebugInfo;

        public SquarePaymentManager(
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            IAddressService addressService,
            ICustomerService customerService,
            ISettingService settingService,
            ICurrencyService currencyService,
            ILocalizationService localizationService, 
            IShoppingCartService shoppingCartService,
            IProductService productService,
            ILogger logger,
            IWorkContext workContext,
            CurrencySettings currencySettings,
            SquareWebPaymentsSettings squarePaymentSettings)
        {
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _addressService = addressService;
            _customerService = customerService;
            _settingService = settingService;
            _currencyService = currencyService;
            _localizationService = localizationService;
            _shoppingCartService = shoppingCartService;
            _productService = productService;
            _logger = logger;
            _workContext = workContext;
            _currencySettings = currencySettings;
            _showDebugInfo = squarePaymentSettings.showDebugInfo;
            _zendatraLogger = new ZENDATRALogger(_showDebugInfo);
        }

        public async Task LogMessageAsync(string message)
        {
            // Both the flag and a non-null logger are required, so callers can call this without
            // checking the flag first.
            if (_showDebugInfo && _zendatraLogger is not null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Turns a Square error list into an exception so that every API call can share one catch
        /// path. A null or empty list does nothing, which lets callers invoke it unconditionally
        /// once the response itself is known to be non-null. For example, details "Card declined."
        /// and "CVV mismatch." become "Transaction was not processed: Card declined. CVV mismatch."
        /// </summary>
        private void HandleErrors(IList<Error> errors)
        {
            if (errors != null && errors.Any())
            {
                string errorString = string.Join(" ", errors.Select(error => error.Detail));
                throw new NopException("Transaction was not processed: " + errorString);
            }
        }

        private async Task<string> GetMessageAsync(Exception exception)
        {
            string message = exception.Message;
            // The exception is logged with its original message against the current customer
            // before any substitution, so the log keeps the full text even when the caller
            // receives API details instead.
            await _logger.ErrorAsync($"Square.PaymentManager: {message}.", exception, await _workContext.GetCurrentCustomerAsync());
            // For a Square ApiException that carries errors, the joined error details replace the
            // generic exception message in the text returned to the caller.
            if (exception is ApiException apiException && (apiException.Errors?.Any() ?? false))
                message = string.Join(" ", apiException.Errors.Select(error => error.Detail));
            return message;
        }

        /// <summary>
        /// A new client is built on every call. UseSandbox picks the sandbox or the production
        /// environment, and the access token and user-agent header come from the given settings and
        /// defaults.
        /// </summary>
        public SquareClient CreateSquareClient(SquareWebPaymentsSettings squarePaymentSettings)
        {
            var builder = new SquareClient.Builder()
                .Environment(squarePaymentSettings.UseSandbox ? Square.Environment.Sandbox : Square.Environment.Production)
                .AccessToken(squarePaymentSettings.PersonalAccessToken)
                .AddAdditionalHeader("user-agent", SquarePaymentDefaults.UserAgent);

            return builder.Build();
        }

        /// <summary>
        /// A null input address gives a null result, which the request builder uses to decide which
        /// address to send.
        /// </summary>
        private async Task<Square.Models.Address> CreateSquareAddressAsync(Nop.Core.Domain.Common.Address address)
        {
            Square.Models.Address result = null;
            if (address != null)
            {
                string addressLine1 = address.Address1;
                string addressLine2 = address.Address2;
                // A null state or country id is looked up as 0. If that lookup finds nothing, the
                // district or country field is left null rather than failing.
                string administrativeDistrictLevel1 = (await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0))?.Abbreviation;
                string administrativeDistrictLevel2 = address.County;
                string country = (await _countryService.GetCountryByIdAsync(address.CountryId ?? 0))?.TwoLetterIsoCode;
                string givenName = address.FirstName;
                string lastName = address.LastName;
                // The Square address constructor is positional, so the nulls fill the fields this
                // code does not map. Their order must match the SDK signature exactly.
                result = new Square.Models.Address(addressLine1, addressLine2, null, address.City, null, null, null,
                    administrativeDistrictLevel1, administrativeDistrictLevel2, null, address.ZipPostalCode, country,
                    givenName, lastName);
            }
            return result;
        }

        /// <summary>
        /// Builds the Square CreatePayment request from the shop order: it loads the customer,
        /// picks the currency, maps one address and an email, converts the total to minor units,
        /// and writes the cart's product names as a note. A missing customer or currency throws
        /// here. That exception reaches the catch in CreatePaymentAsync.
        /// </summary>
        private async Task<CreatePaymentRequest> CreateRequestObjectAsync(ProcessPaymentRequest paymentRequest, bool isRecurringPayment,
            SquareWebPaymentsSettings squarePaymentSettings, string paymentToken, string verificationToken)
        {
            var customer = await _customerService.GetCustomerByIdAsync(paymentRequest.CustomerId);
            if (customer is null)
                throw new NopException("Customer cannot be loaded");

            Nop.Core.Domain.Directory.Currency currencyPrimary = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // The primary store currency is used unless multi-currency support is on. In that case
            // the customer's working currency replaces it.
            Nop.Core.Domain.Directory.Currency currencyCurrent = currencyPrimary;
            if (squarePaymentSettings.SupportMultiCurrency)
                currencyCurrent = await _workContext.GetWorkingCurrencyAsync();

            if (currencyCurrent is null)
                throw new NopException("Working currency cannot be loaded");

            Nop.Core.Domain.Common.Address billingAddressNop = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
            Nop.Core.Domain.Common.Address shippingAddressNop = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);

            var billingAddress = await CreateSquareAddressAsync(billingAddressNop);
            // The shipping address is converted only when there is no billing address, so the
            // request carries at most one of the two addresses.
            var shippingAddress = billingAddress is null ? await CreateSquareAddressAsync(shippingAddressNop) : null;

            // The email follows the same choice as the address: the billing email when a billing
            // address exists, otherwise the shipping address email, which may be null.
            string buyerEmail = billingAddress != null ? billingAddressNop.Email : shippingAddressNop?.Email;

            // A missing address or email only logs a warning. The payment is still attempted, and
            // Square decides whether it is acceptable.
            if ((billingAddress is null && shippingAddress is null) || string.IsNullOrEmpty(buyerEmail))
                await _logger.WarningAsync("SquarePayments: Customer did not provide either a Billing Address, or Shipping Address and an E-Mail Address.", null, customer);

            // OrderTotal is converted from the primary currency to the chosen one, then rounded if
            // the store's cart settings ask for it. The 100 factor truncates toward zero. For
            // example, 12.345 rounded to 12.35 gives 1235. Without rounding it gives 1234.
            var orderTotalValue = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(paymentRequest.OrderTotal, currencyCurrent);
            if ((await _settingService.LoadSettingAsync<ShoppingCartSettings>(paymentRequest.StoreId)).RoundPricesDuringCalculation)
                orderTotalValue = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(orderTotalValue, currencyCurrent);
            int orderTotalAmt = (int)(orderTotalValue * 100);
            var orderTotal = new Money(orderTotalAmt, currencyCurrent.CurrencyCode);

            // Product names from the customer's current cart feed the payment note. Cart rows
            // whose product cannot be found are skipped.
            var cartItems = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, paymentRequest.StoreId);
            var productNames = new List<string>();
            foreach (var cart in cartItems)
            {
                var product = await _productService.GetProductByIdAsync(cart.ProductId);
                if (product is not null)
                    productNames.Add(product.Name);
            }
            // Names are joined with a bare comma and cut to the first 400 characters. For example,
            // "Mug,Shirt" stays as it is, while a 450-character list loses its last 50 characters.
            string productNote = string.Join(',', productNames);
            if (productNote.Length > 400)
                productNote = productNote.Substring(0, 400);

            // Every call generates a new idempotency key, so two calls for the same order are
            // separate requests as far as Square is concerned. Autocomplete is true only for
            // AuthorizeAndCapture. Otherwise the payment stays authorized until
            // CaptureTransactionAsync completes it. The order GUID is sent as the reference id,
            // and the card token as the source.
            var createObj = new CreatePaymentRequest.Builder(null, Guid.NewGuid().ToString(), orderTotal)
                .Autocomplete(squarePaymentSettings.TransactMode == TransactMode.AuthorizeAndCapture)
                .BillingAddress(billingAddress)
                .ShippingAddress(shippingAddress)
                .BuyerEmailAddress(buyerEmail)
                .Note(productNote)
                .ReferenceId(paymentRequest.OrderGuid.ToString())
                .VerificationToken(verificationToken)
                .LocationId(squarePaymentSettings.LocationId)
                .SourceId(paymentToken)
                .Build();

            return createObj;
        }

        /// <summary>
        /// Returns the filtered locations with an empty error string on success. On any failure it
        /// returns an empty, non-null list and the error message.
        /// </summary>
        public async Task<(IList<Location> locations, string error)> GetActiveLocationsAsync(SquareWebPaymentsSettings squarePaymentSettings)
        {
            string error = "";

            try
            {
                var squareClient = CreateSquareClient(squarePaymentSettings);
                ListLocationsResponse response = await squareClient.LocationsApi.ListLocationsAsync();

                if (response is null)
                    throw new NopException("ListLocationsResponse can not be null.");

                if (response.Errors is not null && response.Errors.Any())
                {
                    // Here the whole error objects are formatted, not only their Detail field as
                    // in HandleErrors, so the message contains more text.
                    var errorString = string.Join(" ", response.Errors.Select(error => error.ToString()));
                    throw new NopException("Square ListLocationsResponse Failed: " + errorString);
                }

                // A location is kept only if its status is ACTIVE (case-insensitive) and its
                // capabilities include card processing. Null locations, statuses or capability
                // lists are simply filtered out.
                var locations = response.Locations?
                    .Where(location => location?.Status?.ToUpper() == "ACTIVE" && (location.Capabilities?.Contains("CREDIT_CARD_PROCESSING") ?? false))
                    .ToList();

                // An empty result is treated as a failure. The throw is caught by the general
                // catch below, so the caller gets "No Active locations." as the error.
                if (locations is null || !locations.Any())
                    throw new NopException("No Active locations.");

                return (locations, error);
            }
            catch (ApiException ex)
            {
                // Square API failures are logged. With debug on, a trace also lists each error's
                // code and detail. The first "Code:" line holds the exception message.
                error = ex.Message;
                await _logger.ErrorAsync($"Square.GetActiveLocationsAsync Failed: {ex.Message}.", ex, await _workContext.GetCurrentCustomerAsync());
                if (_showDebugInfo)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"    Code: { error }");
                    sb.AppendLine($"  Errors:");
                    foreach (Error err in ex.Errors ?? new List<Error>())
                    {
                        sb.AppendLine($"    Code: { err.Code } Detail: {err.Detail}");
                    }
                    await LogMessageAsync(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                await _logger.ErrorAsync($"Square.GetActiveLocationsAsync Failed: {ex.Message}.", ex, await _workContext.GetCurrentCustomerAsync());
                if (_showDebugInfo)
                    await LogMessageAsync("    Code: " + error);
            }
            // Reached only through one of the catch blocks, because the success path returns
            // inside the try.
            return (new List<Location>(), error);
        }

        /// <summary>
        /// Sends one payment to Square for the order. It returns the created Payment with a null
        /// error, or a null payment with a message. Failures from the token check, request
        /// building, the API call or the response errors all end in the same catch.
        /// </summary>
        public async Task<(Payment createdPayment, string error)> CreatePaymentAsync(ProcessPaymentRequest paymentRequest, bool isRecurringPayment, string paymentToken, string verificationToken)
        {
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquareWebPaymentsSettings>(paymentRequest.StoreId);
            try
            {
                if (string.IsNullOrWhiteSpace(paymentToken))
                    throw new NopException(await _localizationService.GetResourceAsync("Payment.Square.PaymentToken.Required") ?? "");

                if (_showDebugInfo)
                    await LogMessageAsync("  token: " + paymentToken);

                CreatePaymentRequest createObj = await CreateRequestObjectAsync(paymentRequest, isRecurringPayment, squarePaymentSettings, paymentToken, verificationToken);

                var square = CreateSquareClient(squarePaymentSettings);

                // The payment is created with a blocking SDK call. Its result is still inspected
                // for null and for errors before the payment is returned.
                var paymentResponse = square.PaymentsApi.CreatePayment(createObj);

                if (paymentResponse is null)
                    throw new NopException("Error creating payment: paymentResponse is null");

                if (_showDebugInfo)
                    await LogMessageAsync($"Payment Response: {paymentResponse}");

                // any errors?
                HandleErrors(paymentResponse.Errors);

                return (paymentResponse.Payment, null);
            }
            catch (Exception ex)
            {
                var message = await GetMessageAsync(ex);
                return (null, message);
            }
        }

        /// <summary>
        /// Maps a Square status string to the shop's payment status, ignoring case. For example,
        /// "completed" becomes Paid and "Approved" becomes Authorized. A blank status,
        /// PAYMENT_FAILED and any unrecognised value all map to Pending.
        /// </summary>
        public PaymentStatus GetPaymentStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return PaymentStatus.Pending;

            else
                switch (status.ToUpper())
                {
                    case "AUTHORIZED":
                    case "APPROVED":
                        return PaymentStatus.Authorized;
                    case "COMMIT":
                    case "COMPLETED":
                        return PaymentStatus.Paid;
                    case "PAYMENT_FAILED":
                        return PaymentStatus.Pending;
                    case "VOIDED":
                        return PaymentStatus.Voided;
                    default:
                        return PaymentStatus.Pending;
                }
        }

        /// <summary>
        /// Completes a payment that was only authorized, using its Square payment id. The complete
        /// request has no options set. A null response or any Square errors become an Error result.
        /// </summary>
        public async Task<PaymentResponse<bool>> CaptureTransactionAsync(string transactionId, int storeId)
        {
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquareWebPaymentsSettings>(storeId);
            CompletePaymentRequest completePaymentRequest = new CompletePaymentRequest.Builder().Build();

            try
            {
                var square = CreateSquareClient(squarePaymentSettings);
                CompletePaymentResponse completePaymentResponse = await square.PaymentsApi.CompletePaymentAsync(transactionId, completePaymentRequest);

                if (completePaymentResponse is null)
                    throw new NopException("Error capturing payment: completePaymentResponse is null");

                HandleErrors(completePaymentResponse.Errors);

                return new PaymentResponse<bool> { ResponseValue = true };
            }
            catch (Exception ex)
            {
                var message = await GetMessageAsync(ex);
                return new PaymentResponse<bool> { Error = message };
            }
        }

        /// <summary>
        /// Cancels a Square payment by id. As with capture, every failure is reduced to an Error
        /// message via GetMessageAsync.
        /// </summary>
        public async Task<PaymentResponse<bool>> VoidTransactionAsync(string transactionId, int storeId)
        {
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquareWebPaymentsSettings>(storeId);
            try
            {
                var square = CreateSquareClient(squarePaymentSettings);
                CancelPaymentResponse response = await square.PaymentsApi.CancelPaymentAsync(transactionId);

                if (response is null)
                    throw new NopException("Error voiding transaction: response is null");

                HandleErrors(response.Errors);

                return new PaymentResponse<bool> { ResponseValue = true };
            }
            catch (Exception ex)
            {
                var message = await GetMessageAsync(ex);
                return new PaymentResponse<bool> { Error = message };
            }
        }

        /// <summary>
        /// Refunds an order. It first reads the payment's status: a COMPLETED payment is refunded
        /// and the refund is polled until it settles, an APPROVED payment is cancelled instead, and
        /// any other status goes straight to the final status check. Any exception is caught and
        /// returned as an Error.
        /// </summary>
        public async Task<PaymentResponse<bool>> CreateRefundAsync(Nop.Services.Payments.RefundPaymentRequest refundPaymentRequest)
        {
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquareWebPaymentsSettings>(refundPaymentRequest.Order.StoreId);
            var shoppingCartSettings = await _settingService.LoadSettingAsync<ShoppingCartSettings>(refundPaymentRequest.Order.StoreId);

            var currencyPrimary = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            var currencyCurrent = currencyPrimary;
            decimal amountToRefund = refundPaymentRequest.AmountToRefund;
            // With multi-currency on, the refund currency is the one the customer paid in, looked
            // up by the code stored on the order.
            if (squarePaymentSettings.SupportMultiCurrency)
                currencyCurrent = await _currencyService.GetCurrencyByCodeAsync(refundPaymentRequest.Order.CustomerCurrencyCode);

            // with multi-currency support, at the rate the order was placed at
            amountToRefund = squarePaymentSettings.SupportMultiCurrency
                ? amountToRefund * refundPaymentRequest.Order.CurrencyRate
                : await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amountToRefund, currencyCurrent);

            if (shoppingCartSettings.RoundPricesDuringCalculation)
                amountToRefund = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(amountToRefund, currencyCurrent);

            // One buffer collects the whole debug trace for this method. Each LogMessageAsync call
            // writes the buffer as it stands, so earlier lines appear again in later entries.
            var sb = new StringBuilder();

            if (_showDebugInfo)
            {
                sb.AppendLine($"OrderGuid - transaction id: {refundPaymentRequest.Order.CaptureTransactionId} Order {refundPaymentRequest.Order} AmountToRefund {refundPaymentRequest.AmountToRefund}");
                sb.AppendLine($"   amountToRefund: {amountToRefund} SupportMultiCurrency: {currencyCurrent}");
                await LogMessageAsync(sb.ToString());
            }

            var squareClient = CreateSquareClient(squarePaymentSettings);

            // If the currency lookup returned null, the code stored on the order is used as it
            // stands. The amount is truncated to whole minor units, as for payments.
            var refundAmount = new Money((int)(amountToRefund * 100m), currencyCurrent?.CurrencyCode ?? refundPaymentRequest.Order.CustomerCurrencyCode);
            Square.Models.RefundPaymentRequest refundRequest = new Square.Models.RefundPaymentRequest(
                idempotencyKey: Guid.NewGuid().ToString(), amountMoney: refundAmount, paymentId: refundPaymentRequest.Order.CaptureTransactionId);

            // The default is replaced inside the try by the fetched payment status before any
            // decision uses it.
            string status = "PENDING";

            try
            {
                #region Verify transaction exists

                // The payment is fetched by the order's capture transaction id. Its status decides
                // between a refund, a cancel, or neither.
                var getPaymentResponse = await squareClient.PaymentsApi.GetPaymentAsync(refundPaymentRequest.Order.CaptureTransactionId);
                if (getPaymentResponse is null)
                {
                    if (_showDebugInfo)
                    {
                        sb.AppendLine($"GetPaymentResponse is null. Throwing Exception");
                        await LogMessageAsync(sb.ToString());
                    }
                    throw new NopException("Transaction ID does not exist. Can not process refund.");
                }
                else if (_showDebugInfo)
                {
                    sb.AppendLine($"GetPaymentResponse {getPaymentResponse}");
                }
                HandleErrors(getPaymentResponse.Errors);

                #endregion

                // Upper-casing makes the comparisons below case-insensitive. A null status stays
                // null and later fails the non-blank check.
                status = getPaymentResponse.Payment.Status?.ToUpper();

                if (status == "COMPLETED")
                {
                    #region Refund

                    if (_showDebugInfo)
                    {
                        sb.AppendLine($"");
                        sb.AppendLine($"Refund         RefundRequest: {refundRequest}");
                    }

                    // This request carries the converted amount and its own new idempotency key,
                    // which were built before the try.
                    var refundPaymentResponse = await squareClient.RefundsApi.RefundPaymentAsync(refundRequest);

                    if (refundPaymentResponse is null)
                    {
                        if (_showDebugInfo)
                        {
                            sb.AppendLine($"RefundPaymentResponse is null. Throwing Exception");
                            await LogMessageAsync(sb.ToString());
                        }
                        throw new NopException("Transaction ID does not exist. Can not process refund.");
                    }
                    else if (_showDebugInfo)
                    {
                        sb.AppendLine($"RefundPaymentResponse {refundPaymentResponse}");
                    }

                    status = refundPaymentResponse.Refund.Status?.ToUpper();

                    // Polls while the refund is PENDING: at most 11 checks, for i from 0 to 10.
                    // Any other status ends the loop through the condition, and COMPLETED or
                    // APPROVED also break explicitly.
                    for (int i = 0; (!string.IsNullOrWhiteSpace(status) && (status == "PENDING" && i <= 10)); i++)
                    {
                        // The first check runs straight away. The later ten each wait 500 ms
                        // first, about 5 seconds at most. A refund still PENDING after that leaves
                        // the loop as PENDING.
                        if (i > 0)
                            // delay before checking the status again.
                            Task.Delay(500).Wait();

                        var getPaymentRefund = await squareClient.RefundsApi.GetPaymentRefundAsync(refundPaymentResponse.Refund.Id);

                        if (getPaymentRefund is null)
                        {
                            if (_showDebugInfo)
                            {
                                sb.AppendLine($"getPaymentRefund is null. Throwing Exception");
                                await LogMessageAsync(sb.ToString());
                            }
                            throw new NopException("Transaction ID does not exist. Can not process refund.");
                        }
                        else if (_showDebugInfo)
                        {
                            sb.AppendLine($"-------------------------------------------------");
                            sb.AppendLine($"i: {i} GetPaymentRefund {getPaymentRefund}");
                        }

                        status = getPaymentRefund.Refund.Status?.ToUpper();
                        if (status == "COMPLETED" || status == "APPROVED")
                            break;
                    }
                    #endregion
                }
                else if (status == "APPROVED") // void transaction
                {
                    #region Void Transaction
                    if (_showDebugInfo)
                        sb.AppendLine($"Process Void");

                    // A payment that is only authorized is cancelled as a whole. The refund amount
                    // computed above is not sent on this path.
                    var cancelResponse = await squareClient.PaymentsApi.CancelPaymentAsync(refundPaymentRequest.Order.CaptureTransactionId);
                    if (cancelResponse is null)
                    {
                        if (_showDebugInfo)
                        {
                            sb.AppendLine($"CancelResponse is null. Throwing Exception");
                            await LogMessageAsync(sb.ToString());
                        }
                        throw new NopException("Transaction ID does not exist. Can not process refund.");
                    }
                    if (_showDebugInfo)
                        sb.AppendLine($"CancelResponse {cancelResponse}");

                    status = cancelResponse.Payment.Status?.ToUpper();
                    #endregion
                }

                // Any non-blank status other than REJECTED or FAILED counts as success. That
                // includes a refund still PENDING and a payment status that triggered neither a
                // refund nor a cancel.
                if (!string.IsNullOrWhiteSpace(status) && status != "REJECTED" && status != "FAILED")
                {
                    if (_showDebugInfo)
                        await LogMessageAsync(sb.ToString());

                    return new PaymentResponse<bool> { ResponseValue = true };
                }

                if (_showDebugInfo)
                {
                    sb.AppendLine($"Invalid status '{status}' - Throwing Exception");
                    await LogMessageAsync(sb.ToString());
                }

                // REJECTED or FAILED
                return new PaymentResponse<bool> { Error = "Refund failed with transaction status: " + status };
            }
            catch (Exception ex)
            {
                // With debug on, the trace so far plus the error is written before the usual error
                // logging, so the steps leading up to the failure stay visible.
                if (_showDebugInfo)
                {
                    sb.AppendLine($"   ERROR {ex.Message}");
                    await LogMessageAsync(sb.ToString());
                }

                var message = await GetMessageAsync(ex);
                return new PaymentResponse<bool> { Error = message };
            }
        }
    }
}
