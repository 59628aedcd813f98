/*
 * Checkout tests for the plug-in against the example store. They render the payment step and check
 * the JSON and script that the Square form is built from, then post the form to place orders. They
 * then fetch the resulting Square payments by id through the fixture to check their status and
 * amount. All tests in the StoreFixture collection share one store, so prices, the address, the
 * cart, the shipping option, the currency and the active payment methods are changed inside try
 * blocks and put back in finally. One test drives Chromium through Playwright and sends the page's
 * requests to the test client. It serves a fake Square script, so the form's JavaScript runs from
 * end to end.
 */
using MelveVo.Plugin.Payments.SquareWebPayments;
using MelveVo.Plugin.Payments.SquareWebPayments.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Payments;
using Square.Models;
using Xunit;

namespace Tests;

[Collection(nameof(StoreFixture))]
public class CheckoutTests(StoreFixture store)
{
    /// <summary>
    /// Read on each access: the first customer in the repository, whose attributes and address the
    /// tests change.
    /// </summary>
    private Customer Customer => store.Get<IRepository<Customer>>().Table.First();

    [Fact]
    public async Task PaymentFormCarriesTheAccountTheTotalsTheAddressAndTheEnabledWallets()
    {
        // Only Google Pay and ACH are turned on, so the JSON below shows googlePay and ach true
        // and applePay and afterpay false.
        await store.ConfigureAsync(("EnableGooglePay", "true"), ("EnableACHBankTransfer", "true"));
        var address = store.Get<IRepository<Nop.Core.Domain.Common.Address>>().Table.First();
        // The shared address is changed in place to carry an apostrophe; the finally block resets
        // Address2 even if the request fails.
        address.Address2 = "Building 'B'";
        string html;
        try
        {
            html = await store.Browser().GetStringAsync("/Checkout/PaymentInfo");
        }
        finally
        {
            address.Address2 = null;
        }

        Assert.Contains("<p>Pay by card, Google Pay, Apple Pay, Afterpay or ACH bank transfer with Square</p>", html);
        // In sandbox mode the configured application id appears with "pk_" in front of it.
        Assert.Contains("{\"applicationId\":\"pk_sandbox-sq0idb-app\",\"locationId\":\"LSANDBOXMAIN01\",\"onePage\":false,\"googlePay\":true,\"applePay\":false,\"afterpay\":false,\"ach\":true,", html);
        // The single line item, 5.00, matches the Ground shipping rate that the zero-total test
        // puts back in its finally block.
        Assert.Contains("\"currencyCode\":\"USD\",\"total\":{\"amount\":\"49.99\",\"label\":\"Total\"},\"lineItems\":[{\"amount\":\"5.00\"}]", html);
        Assert.Contains("config.paymentRequest.countryCode = 'US';", html);
        Assert.Contains("config.paymentRequest.lineItems[0].label = 'Shipping Ground';", html);
        Assert.Contains("givenName: 'John', familyName: 'Smith', email: 'john.smith@example.com', phone: '12345678',", html);
        // an apostrophe is escaped in its single-quoted string
        Assert.Contains("addressLines: ['21 West 52nd Street', 'Building \\'B\\''], city: 'New York', state: 'NY',", html);
        Assert.Contains("postalCode: '10021', countryCode: config.paymentRequest.countryCode", html);
        Assert.Contains("<div id=\"square-google-pay\"></div>", html);
        Assert.DoesNotContain("id=\"square-apple-pay\"", html);
        // These hidden fields carry what the form posts back; their names match the properties of
        // SquarePaymentToken and SquarePaymentErrorResponse.
        foreach (var field in new[] { "Token", "VerificationToken", "Errors" })
            Assert.Contains($"<input type=\"hidden\" name=\"{field}\" />", html);
        // under a one-page checkout plug-in's controller
        Assert.Contains("\"onePage\":true", await store.Browser().GetStringAsync("/OnePageCheckout/PaymentInfo"));
        // a production application id loses its "pk_" prefix
        await store.ConfigureAsync(("UseSandbox", "false"), ("PersonalAccessToken", "EAAAEproduction-demo-access-token"), ("ApplicationID", "pk_sq0idp-app"));
        Assert.Contains("{\"applicationId\":\"sq0idp-app\"", await store.Browser().GetStringAsync("/Checkout/PaymentInfo"));
    }

    [Fact]
    public async Task AnEmptyCartThrowsAndAZeroTotalRendersNoForm()
    {
        await store.ConfigureAsync();
        var cart = store.Get<IRepository<ShoppingCartItem>>();
        var products = store.Get<IRepository<Product>>().Table.ToList();
        // Prices are saved in list order so that the finally block can restore them by index.
        var prices = products.Select(product => product.Price).ToList();
        var attributes = store.Get<IGenericAttributeService>();
        // Store 1's cart items are kept so that the ones deleted below can be inserted again
        // afterwards.
        var items = cart.Table.Where(item => item.StoreId == 1).ToList();
        try
        {
            // Zero prices and free shipping make the total zero: the step still offers "Place
            // order" but renders no Square form.
            products.ForEach(product => product.Price = 0);
            await attributes.SaveAttributeAsync(Customer, NopCustomerDefaults.SelectedShippingOptionAttribute, new ShippingOption { Name = "Free", Rate = 0 }, 1);
            var html = await store.Browser().GetStringAsync("/Checkout/PaymentInfo");
            Assert.Contains("Place order", html);
            Assert.DoesNotContain("square-payment-form", html);

            foreach (var item in items)
                await cart.DeleteAsync(item);
            using var scope = store.Services.CreateScope();
            // The component is built directly because over HTTP an empty cart never reaches it:
            // PaymentInfoViewAsync redirects to the home page first.
            var component = ActivatorUtilities.CreateInstance<SquareWebPaymentsPaymentViewComponent>(scope.ServiceProvider);
            Assert.Equal("Cart is empty", (await Assert.ThrowsAsync<NopException>(component.InvokeAsync)).Message);
        }
        finally
        {
            for (var i = 0; i < products.Count; i++)
                products[i].Price = prices[i];
            await attributes.SaveAttributeAsync(Customer, NopCustomerDefaults.SelectedShippingOptionAttribute, new ShippingOption { Name = "Ground", Rate = 5 }, 1);
            // Only items that are missing from the cart are inserted again, so a failure before
            // the deletes adds no duplicates.
            foreach (var item in items.Where(item => !cart.Table.Contains(item)))
                await cart.InsertAsync(item);
        }
    }

    [Fact]
    public async Task SquareScriptIsOnCheckoutPagesOnlyAndOnlyWhileThePaymentMethodIsActive()
    {
        await store.ConfigureAsync();
        var client = store.Browser();

        // Line endings are normalised so that the check that the script sits just before </body>
        // works on any platform.
        Assert.Contains("<script type=\"text/javascript\" src=\"https://sandbox.web.squarecdn.com/v1/square.js\"></script>\n</body>",
            (await client.GetStringAsync("/Checkout/PaymentInfo")).ReplaceLineEndings("\n"));
        Assert.DoesNotContain("squarecdn", await client.GetStringAsync("/"));

        await store.ConfigureAsync(("UseSandbox", "false"), ("PersonalAccessToken", "EAAAEproduction-demo-access-token"));
        Assert.Contains("src=\"https://web.squarecdn.com/v1/square.js\"", await client.GetStringAsync("/Checkout/PaymentInfo"));

        var settingService = store.Get<ISettingService>();
        var paymentSettings = await settingService.LoadSettingAsync<PaymentSettings>();
        // With the plug-in removed from the active payment methods the script disappears; the
        // finally block adds the plug-in back and saves the setting.
        paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginLog.SystemName);
        await settingService.SaveSettingAsync(paymentSettings);
        try
        {
            Assert.DoesNotContain("squarecdn", await client.GetStringAsync("/Checkout/PaymentInfo"));
        }
        finally
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginLog.SystemName);
            await settingService.SaveSettingAsync(paymentSettings);
        }
    }

    /// <summary>Square's browser script as the test's browser gets it: a card that tokenizes and a buyer that verifies</summary>
    private const string SquareScript = """
        window.Square = { payments: function () { return {
            paymentRequest: function (request) { return request; },
            card: function () { return Promise.resolve({ attach: function () { }, tokenize: function () { return Promise.resolve({ status: 'OK', token: 'cnon:card-nonce-ok' }); } }); },
            verifyBuyer: function () { return Promise.resolve({ token: 'verf:ok' }); }
        }; } };
        """;

    [Fact]
    public async Task InABrowserThePaymentFormStartsAfterSquaresScriptAndPlacesTheOrder()
    {
        await store.ConfigureAsync();
        // Clears any token kept from earlier tests, so the order can only succeed with a token
        // that the browser form posts.
        await store.Get<IGenericAttributeService>().SaveAttributeAsync(Customer, SquarePaymentDefaults.PaymentToken, (string)null, 1);
        var client = store.Browser();
        using var playwright = await Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new() { ExecutablePath = "/usr/bin/chromium" });
        var page = await browser.NewPageAsync();
        // the store answers through the test host, and Square's script comes from the test
        await page.RouteAsync("**/*", async route =>
        {
            // Requests to Square's CDN get the fake script above instead of reaching the network.
            if (route.Request.Url.Contains("squarecdn"))
            {
                await route.FulfillAsync(new() { ContentType = "text/javascript", Body = SquareScript });
                return;
            }
            // Only the path and query are forwarded, so the test client's own base address applies
            // and the host store.test is never looked up.
            var request = new HttpRequestMessage(new HttpMethod(route.Request.Method), new Uri(route.Request.Url).PathAndQuery);
            if (route.Request.PostDataBuffer is { } body)
                request.Content = new ByteArrayContent(body) { Headers = { { "Content-Type", route.Request.Headers["content-type"] } } };
            var response = await client.SendAsync(request);
            await route.FulfillAsync(new()
            {
                Status = (int)response.StatusCode,
                Headers = response.Headers.Concat(response.Content.Headers).ToDictionary(header => header.Key, header => string.Join(",", header.Value)),
                BodyBytes = await response.Content.ReadAsByteArrayAsync()
            });
        });

        await page.GotoAsync("http://store.test/Checkout/PaymentInfo");
        // The fake tokenize resolves OK with a card nonce and verifyBuyer resolves with a token;
        // an order id on the completed page shows that the form posted them and the payment
        // succeeded.
        await page.ClickAsync("button[type=submit]");
        Assert.Matches("order-id\">\\d+<", await page.ContentAsync());

        // loaded into a page that has finished loading, as a one-page checkout loads its payment step (in a new session)
        client = store.Browser();
        await page.GotoAsync("http://store.test/Checkout/PaymentInfo");
        // The fetched step replaces the page's form, and each script is re-created as a new
        // element because scripts that arrive in parsed HTML do not run; the second order shows
        // that the form starts even though its script runs after the page has loaded.
        await page.EvaluateAsync("""
            async () => {
                var step = new DOMParser().parseFromString(await (await fetch('/Checkout/PaymentInfo')).text(), 'text/html').querySelector('form');
                document.querySelector('form').replaceWith(step);
                step.querySelectorAll('script').forEach(script => { var run = document.createElement('script'); run.text = script.text; script.replaceWith(run); });
            }
            """);
        await page.ClickAsync("button[type=submit]");
        Assert.Matches("order-id\">\\d+<", await page.ContentAsync());
    }

    [Fact]
    public async Task TheErrorsFieldIsAWarningAndPlacesNoOrder()
    {
        await store.ConfigureAsync();
        // The order count beforehand, used to prove that no order is added.
        var orders = store.Get<IRepository<Order>>().Table.Count();

        // The Errors field is posted as if the Square form had reported a failure; even with a
        // token present, ValidatePaymentFormAsync turns it into a warning and the step re-renders
        // without charging.
        var html = await StoreFixture.PostAsync(store.Browser(), "/Checkout/PaymentInfo", ("Token", "cnon:ok"), ("Errors", "Card declined"));

        Assert.Contains("<p class=\"warning\">Card declined</p>", html);
        Assert.Equal(orders, store.Get<IRepository<Order>>().Table.Count());
    }

    [Fact]
    public async Task TokensAreKeptUntilAPaymentSucceedsThenRemoved()
    {
        await store.ConfigureAsync();
        var settings = await store.SettingsAsync();
        // An inactive location makes the first payment fail at Square while the token is still
        // saved.
        settings.LocationId = "LSANDBOXSHUT03";
        await store.Get<ISettingService>().SaveSettingAsync(settings, x => x.LocationId);
        var client = store.Browser();

        var (html, order) = await store.PlaceOrderAsync(client, "cnon:kept");
        // The failed attempt keeps the token in the customer's attribute; the message's
        // apostrophes arrive HTML-encoded.
        Assert.Null(order);
        Assert.Contains("Location &#x27;LSANDBOXSHUT03&#x27; is not an active location of this account.", html);
        Assert.Equal("cnon:kept", await store.Get<IGenericAttributeService>().GetAttributeAsync<string>(Customer, SquarePaymentDefaults.PaymentToken, 1));

        await store.ConfigureAsync();
        (_, order) = await store.PlaceOrderAsync(client, token: null);
        // With no token posted, the order succeeds on the token kept from the failed attempt, and
        // the token is removed once the payment has succeeded.
        Assert.NotNull(order);
        Assert.Null(await store.Get<IGenericAttributeService>().GetAttributeAsync<string>(Customer, SquarePaymentDefaults.PaymentToken, 1));
        // the next checkout in the same session needs a fresh token
        (html, order) = await store.PlaceOrderAsync(client, token: null);
        // The removed token cannot be reused, so the next order in the same session fails.
        Assert.Null(order);
        Assert.Contains("The payment token is required", html);
    }

    [Theory]
    [InlineData("1", PaymentStatus.Authorized, "APPROVED")]
    [InlineData("2", PaymentStatus.Paid, "COMPLETED")]
    public async Task ThePaymentIsAuthorizedOrCapturedByTheTransactionMode(string transactMode, PaymentStatus status, string squareStatus)
    {
        await store.ConfigureAsync(("TransactModeId", transactMode));

        var (_, order) = await store.PlaceOrderAsync();

        Assert.Equal(status, order.PaymentStatus);
        // TransactModeId 1 authorizes, so the Square payment id is the AuthorizationTransactionId
        // and its status is APPROVED; 2 captures at once, giving CaptureTransactionId and
        // COMPLETED. The other id stays null.
        var paymentId = transactMode == "1" ? order.AuthorizationTransactionId : order.CaptureTransactionId;
        Assert.Null(transactMode == "1" ? order.CaptureTransactionId : order.AuthorizationTransactionId);
        var payment = await StoreFixture.SquarePaymentAsync(paymentId);
        Assert.Equal(squareStatus, payment.Status);
        // Square counts in minor units: 4999 is 49.99 USD.
        Assert.Equal(new Money(4999, "USD"), payment.AmountMoney);
    }

    [Fact]
    public async Task WithoutATokenThePaymentFailsWithTokenRequired()
    {
        await store.ConfigureAsync();
        await store.Get<IGenericAttributeService>().SaveAttributeAsync(Customer, SquarePaymentDefaults.PaymentToken, (string)null, 1);

        var (html, order) = await store.PlaceOrderAsync(token: null);

        Assert.Null(order);
        Assert.Contains("The payment token is required: the card details have not been sent to Square.", html);
    }

    [Theory]
    [InlineData("2", "false", "2.00", "51.99")]
    [InlineData("10", "true", "5.00", "54.99")]
    public async Task TheAdditionalFeeIsShownAndCharged(string fee, string percentage, string shownFee, string total)
    {
        // A fixed fee of 2 gives 49.99 + 2.00 = 51.99; 10 percent is shown as 5.00, giving 54.99.
        await store.ConfigureAsync(("AdditionalFee", fee), ("AdditionalFeePercentage", percentage));
        var client = store.Browser();

        var html = await client.GetStringAsync("/Checkout/PaymentInfo");
        var (_, order) = await store.PlaceOrderAsync(client);

        Assert.Contains($"Payment fee: <span id=\"payment-fee\">{shownFee}</span>", html);
        Assert.Contains($"\"total\":{{\"amount\":\"{total}\"", html);
        // Removing the point turns the expected total into minor units, for example "54.99" into
        // 5499, which must equal the amount Square charged.
        Assert.Equal(long.Parse(total.Replace(".", "")), (await StoreFixture.SquarePaymentAsync(order.CaptureTransactionId)).AmountMoney.Amount);
    }

    [Fact]
    public async Task WithMultiCurrencyTheChargeIsTheFormsAmountInTheWorkingCurrency()
    {
        var client = store.Browser();
        var euro = store.Get<IRepository<Nop.Core.Domain.Directory.Currency>>().Table.Single(currency => currency.CurrencyCode == "EUR");
        // Sets the browser customer's working currency to id 2, which the EUR assertions below
        // show to be the euro; the finally block switches back to 1.
        await StoreFixture.PostAsync(client, "/Home/Currency", ("currencyId", "2"));
        try
        {
            await store.ConfigureAsync(("SupportMultiCurrency", "true"));
            var html = await client.GetStringAsync("/Checkout/PaymentInfo");
            var (_, order) = await store.PlaceOrderAsync(client);
            // At the euro's rate of 0.9, which the finally block puts back, 49.99 × 0.9 = 44.991,
            // shown as 44.99 and charged as 4499 EUR.
            Assert.Contains("\"currencyCode\":\"EUR\",\"total\":{\"amount\":\"44.99\"", html);
            Assert.Equal(new Money(4499, "EUR"), (await StoreFixture.SquarePaymentAsync(order.CaptureTransactionId)).AmountMoney);
            // refunded at the order's rate after the rate has changed
            euro.Rate = 0.8m;
            // The message has the format of OrderController.ProcessAsync; the refunded amount is
            // still 4499 EUR after the rate moved to 0.8, because the order kept the rate it was
            // placed at.
            Assert.Contains($"Refund of order #{order.Id}: Refunded", await StoreFixture.PostAsync(client, $"/Admin/Order/Refund/{order.Id}"));
            Assert.Equal(new Money(4499, "EUR"), (await StoreFixture.SquarePaymentAsync(order.CaptureTransactionId)).RefundedMoney);

            await store.ConfigureAsync(("SupportMultiCurrency", "false"));
            // With multi-currency off, the form and the charge are in USD even though the working
            // currency is still the euro.
            Assert.Contains("\"currencyCode\":\"USD\",\"total\":{\"amount\":\"49.99\"", await client.GetStringAsync("/Checkout/PaymentInfo"));
            (_, order) = await store.PlaceOrderAsync(client);
            Assert.Equal(new Money(4999, "USD"), (await StoreFixture.SquarePaymentAsync(order.CaptureTransactionId)).AmountMoney);
        }
        finally
        {
            euro.Rate = 0.9m;
            await StoreFixture.PostAsync(client, "/Home/Currency", ("currencyId", "1"));
        }
    }

    [Fact]
    public async Task RecurringPaymentsAreNotSupported()
    {
        using var scope = store.Services.CreateScope();
        var paymentMethod = scope.ServiceProvider.GetRequiredService<IPaymentMethod>();

        // Both recurring calls return one error and no payment.
        Assert.Equal("Recurring payment not supported", (await paymentMethod.ProcessRecurringPaymentAsync(new ProcessPaymentRequest())).Errors.Single());
        Assert.Equal("Recurring payment not supported", (await paymentMethod.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest())).Errors.Single());
    }
}
