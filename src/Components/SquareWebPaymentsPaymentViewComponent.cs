/*
 * Builds the data for the checkout payment form and renders it through a view. InvokeAsync reads
 * the current store, customer and cart, takes the cart total and the shipping total, converts both
 * into the charge currency and optionally rounds them. It then fills a PaymentInfoModel with
 * plugin settings, billing lookups and shipping-address contact fields passed through
 * FixIllegalJavaScriptChars. An empty cart throws, while a missing or zero total renders empty
 * content instead of the form. The debug flag is read once in the constructor, which also creates
 * the logger.
 */
using System;
using MelveVo.Plugin.Payments.SquareWebPayments.Extensions;
using MelveVo.Plugin.Payments.SquareWebPayments.Helpers;
using MelveVo.Plugin.Payments.SquareWebPayments.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SquareWebPayments.Components
{
    /// <summary>
    /// Represents a view component
    /// </summary>
    [ViewComponent(Name = "SquareWebPaymentsPayment")]
    public class SquareWebPaymentsPaymentViewComponent : NopViewComponent
    {
        #region Fields
        private readonly ICustomerService _customerService;
        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly ICurrencyService _currencyService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly CurrencySettings _currencySettings;
        private readonly SquareWebPaymentsSettings _squarePaymentSettings;
        /// <summary>
        /// Copied from the settings at construction, so a settings change made later does not
        /// affect an instance that already exists.
        /// </summary>
        private readonly bool _showDebugInfo;
        /// <summary>
        /// Created in the constructor with the same debug flag; LogDebugInfoAsync is the only place
        /// in this code that writes through it.
        /// </summary>
        private ZENDATRALogger _logger;
        #endregion

        #region Ctor
        /// <summary>
        /// Only stores the injected services and settings and creates the logger; no data is read
        /// until InvokeAsync runs.
        /// </summary>
        public SquareWebPaymentsPaymentViewComponent(ICustomerService customerService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            ICurrencyService currencyService,
            IShoppingCartService shoppingCartService,
            IGenericAttributeService genericAttributeService,
            IPriceCalculationService priceCalculationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IWorkContext workContext,
            IStoreContext storeContext,
            ShoppingCartSettings shoppingCartSettings,
            CurrencySettings currencySettings,
            SquareWebPaymentsSettings squarePaymentSettings)
        {
            _customerService = customerService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _currencyService = currencyService;
            _shoppingCartService = shoppingCartService;
            _genericAttributeService = genericAttributeService;
            _priceCalculationService = priceCalculationService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _workContext = workContext;
            _storeContext = storeContext;
            _shoppingCartSettings = shoppingCartSettings;
            _currencySettings = currencySettings;
            _squarePaymentSettings = squarePaymentSettings;

            _showDebugInfo = _squarePaymentSettings.showDebugInfo;
            _logger = new ZENDATRALogger(_showDebugInfo);
        }

        /// <summary>
        /// Writes the message only when debug output is enabled and a logger exists; otherwise the
        /// call returns without doing anything.
        /// </summary>
        private async Task LogDebugInfoAsync(string message)
        {
            if (_showDebugInfo && _logger != null)
            {
                await _logger.LogMessageAsync(message);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Invoke view component
        /// </summary>
        /// <returns>View component result</returns>
        public async Task<IViewComponentResult> InvokeAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var customer = await _workContext.GetCurrentCustomerAsync();
            // The cart is limited to ordinary shopping-cart items for the current store, so
            // wishlist items and carts from other stores are left out.
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            // An empty cart is treated as an error rather than a case to render, because no amount
            // could be charged.
            if (!cart.Any())
                throw new NopException("Cart is empty");
            // This call returns the full cart total, not the subtotal, and it is the value later
            // sent to the form as OrderTotal.
            var cartSubTotal = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            var cartSubTotalAmount = cartSubTotal.shoppingCartTotal;
            // A null total (for example, one that cannot be calculated yet) or a total of exactly
            // zero means no payment is needed, so the component renders nothing.
            if (!cartSubTotalAmount.HasValue || cartSubTotalAmount.Value == decimal.Zero)
            {
                return Content("");
            }
            //shipping address will be set only for physical products
            var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            // When there is no shipping address, the billing address is used instead. This keeps
            // the contact fields below filled for carts that do not ship.
            if(shippingAddress == null)
            {
                shippingAddress = billingAddress;
            }
            var shippingTotal = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart);
            var orderTotal = cartSubTotalAmount.Value;
            // If the shipping total is null, the shipping amount becomes 0.
            var shippingAmount = shippingTotal.shippingTotal.GetValueOrDefault();

            //convert from primary store currency to the charged currency (the customer's with multi-currency support)
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            //workaround
            if(_squarePaymentSettings.SupportMultiCurrency) currency = await _workContext.GetWorkingCurrencyAsync();
            // The conversion target is the primary store currency unless multi-currency support is
            // on, in which case it is the customer's working currency. With a rate of 0.9, for
            // example, a total of 100.00 becomes 90.00 before any rounding.
            orderTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal, currency);
            // Rounding is applied only when the cart settings round prices during calculation. The
            // rounding uses the same currency that the amount was converted into.
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                orderTotal = await _priceCalculationService.RoundPriceAsync(orderTotal, currency);
            // The shipping amount goes through the same conversion and optional rounding as the
            // order total, so both figures are in one currency.
            shippingAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shippingAmount, currency);
            if (_shoppingCartSettings.RoundPricesDuringCalculation)
                shippingAmount = await _priceCalculationService.RoundPriceAsync(shippingAmount, currency);
            // The message is built only when debug output is enabled, which avoids formatting the
            // string when it would be thrown away.
            if (_showDebugInfo)
                await LogDebugInfoAsync($"PaymentInfoController.DisplayPaymentUsingSquareWebPaymentFormAsync: Order total is {orderTotal} {currency.CurrencyCode} and the shipping is {shippingAmount}");



            //set country code and region display on payment page
            Country country = null;
            StateProvince stateProvince = null;
            // The billing country and state are looked up only when a billing address exists;
            // otherwise both stay null in the model.
            if (billingAddress != null)
            {
                // A missing id is passed as 0. Any lookup that finds nothing simply leaves the
                // model property null.
                country = await _countryService.GetCountryByIdAsync(billingAddress.CountryId ?? 0);
                stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync(billingAddress.StateProvinceId ?? 0);
            }
            //set shipping method selected on checkout page
            var selectedShippingMethod = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
            // ApplicationID is passed through PrepareSquareValue with the sandbox flag, so the id
            // given to the form depends on that setting. A missing shipping option gives an empty
            // method name.
            var paymentInfo = new PaymentInfoModel
            {
                ApplicationID = _squarePaymentSettings.ApplicationID.PrepareSquareValue(_squarePaymentSettings.UseSandbox),
                LocationId = _squarePaymentSettings.LocationId,
                BillingAddress = billingAddress,
                BillingCountry = country,
                BillingStateProvince = stateProvince,
                EnableGooglePay = _squarePaymentSettings.EnableGooglePay,
                EnableApplePay = _squarePaymentSettings.EnableApplePay,
                EnableAfterpay = _squarePaymentSettings.EnableAfterpay,
                EnableACHBankTransfer = _squarePaymentSettings.EnableACHBankTransfer,
                OrderTotal = orderTotal,
                ShippingAmount = shippingAmount,
                ShippingMethod = selectedShippingMethod?.Name.FixIllegalJavaScriptChars() ?? "",
                ZipCode = billingAddress?.ZipPostalCode?.FixIllegalJavaScriptChars()
            };
            // The currency code is upper-cased for the form regardless of how it is stored.
            paymentInfo.CurrencyCode = currency.CurrencyCode.ToUpper();
            //some of these fields can be nullable in SqPaymentForm so I use FixIllegalJavaScriptChars extension
            paymentInfo.LastName = shippingAddress.LastName.FixIllegalJavaScriptChars();
            paymentInfo.FirstName = shippingAddress.FirstName.FixIllegalJavaScriptChars();
            paymentInfo.Email = shippingAddress.Email.FixIllegalJavaScriptChars();
            paymentInfo.City = shippingAddress.City.FixIllegalJavaScriptChars();
            paymentInfo.Address1 = shippingAddress.Address1.FixIllegalJavaScriptChars();
            paymentInfo.Address2 = shippingAddress.Address2.FixIllegalJavaScriptChars();
            paymentInfo.ZipPostalCode = shippingAddress.ZipPostalCode.FixIllegalJavaScriptChars();
            paymentInfo.PhoneNumber = shippingAddress.PhoneNumber.FixIllegalJavaScriptChars();

            // The country and state are looked up again, this time from the shipping address. This
            // overwrites the billing lookups held in these locals, but the model already keeps the
            // billing values.
            country = await _countryService.GetCountryByIdAsync(shippingAddress.CountryId ?? 0);
            if (country != null)
            {
                paymentInfo.Country = country.ThreeLetterIsoCode.FixIllegalJavaScriptChars();
                paymentInfo.CountryCode = country.TwoLetterIsoCode.FixIllegalJavaScriptChars();
            }
            stateProvince = await _stateProvinceService.GetStateProvinceByIdAsync(shippingAddress.StateProvinceId ?? 0);
            if (stateProvince != null)
            {
                // A state with no abbreviation leaves StateProvince null.
                paymentInfo.StateProvince = stateProvince.Abbreviation?.FixIllegalJavaScriptChars();
            }

            //checking if there is any plugin installed that changes the checkout from standard checkout to one page. 
            try
            {
                //get value of the controller inside routeData. If such a plugin is installed, the controller differs from Checkout
                var controller = (string)RouteData.Values["controller"]; //for the controller to be CheckoutOnePage, for example

                // Any non-empty controller name other than "Checkout", compared without regard to
                // case, marks a one-page checkout. For example, "CheckoutOnePage" sets the flag,
                // while "checkout" or a missing value leaves it false. An exception here is
                // swallowed, so the flag keeps its default.
                if (!string.IsNullOrWhiteSpace(controller) && controller.Equals("Checkout", System.StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    paymentInfo.OnePageCheckoutPlugin = true;
                }
            }
            catch
            {
            }

            //http://docs.nopcommerce.com/display/DEV/Payment+methods
            string viewPath = await ResolveViewPathHelper.GetViewPathAsync("PaymentUsingSquareWebPaymentForm");
            // The view path comes from ResolveViewPathHelper, and the completed model is passed to
            // that view.
            return View(viewPath, paymentInfo);
        }
        #endregion
    }
}
