/*
 * Hosts the example store in memory and gives the tests helpers for a client, service lookup, form
 * posts, plug-in configuration, checkout and reading a Square payment back. Test classes share one
 * instance through the collection definition at the end.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.SquareWebPayments;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Square;
using Square.Models;
using Xunit;

namespace Tests;

/// <summary>The example store, started once for all tests (the host's EngineContext is process-wide)</summary>
public class StoreFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// Used both to configure the plug-in and to read payments back, so the tests read the same
    /// account the plug-in charged.
    /// </summary>
    public const string SandboxToken = "EAAAEsandbox-demo-access-token";
    public const string ConfigureUrl = "/Admin/SquareWebPaymentsSettings/Configure";

    /// <summary>
    /// Redirects are not followed, so tests can assert on redirect status codes and Location
    /// headers.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public T Get<T>() => Services.GetRequiredService<T>();

    public Task<SquareWebPaymentsSettings> SettingsAsync(int storeId = 0) => Get<ISettingService>().LoadSettingAsync<SquareWebPaymentsSettings>(storeId);

    /// <summary>
    /// Returns the body whatever the status code, so a failing post shows only in its text.
    /// </summary>
    public static async Task<string> PostAsync(HttpClient client, string url, params (string Name, string Value)[] fields)
    {
        var response = await client.PostAsync(url, new FormUrlEncodedContent(fields.Select(field => KeyValuePair.Create(field.Name, field.Value))));
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Saves the plug-in's settings for all stores on its configure page: a sandbox account, and the fields given</summary>
    public async Task<string> ConfigureAsync(params (string Name, string Value)[] fields)
    {
        var client = Browser();
        // Store scope 0 is chosen first so that the configure post saves settings for all stores.
        await PostAsync(client, "/Admin/Common/StoreScope", ("storeId", "0"));
        var form = new Dictionary<string, string>
        {
            ["ApplicationID"] = "sandbox-sq0idb-app",
            ["PersonalAccessToken"] = SandboxToken,
            ["UseSandbox"] = "true",
            ["LocationId"] = "LSANDBOXMAIN01",
            ["TransactModeId"] = "2",
            ["AdditionalFee"] = "0"
        };
        // Given fields replace defaults of the same name or add new ones.
        foreach (var (name, value) in fields)
            form[name] = value;
        return await PostAsync(client, ConfigureUrl, form.Select(field => (field.Key, field.Value)).ToArray());
    }

    /// <summary>Opens the checkout and posts the payment form; the order placed, if any</summary>
    public async Task<(string Html, Order Order)> PlaceOrderAsync(HttpClient client = null, string token = "cnon:card-nonce-ok")
    {
        client ??= Browser();
        await client.GetAsync("/Checkout/PaymentInfo");
        // A null token posts an empty form.
        var html = await PostAsync(client, "/Checkout/PaymentInfo", token == null ? [] : [("Token", token)]);
        var id = Regex.Match(html, "order-id\">(\\d+)<").Groups[1].Value;
        // If the page has no order-id element, no order was placed and null is returned. Otherwise
        // Single expects exactly one order with that id.
        return (html, id == "" ? null : Get<IRepository<Order>>().Table.Single(order => order.Id == int.Parse(id)));
    }

    /// <summary>The payment as the Square stand-in holds it</summary>
    public static async Task<Payment> SquarePaymentAsync(string paymentId) =>
        (await new SquareClient.Builder().Environment(Square.Environment.Sandbox).AccessToken(SandboxToken).Build()
            .PaymentsApi.GetPaymentAsync(paymentId)).Payment;
}

/// <summary>
/// Binds the fixture to the collection name that each test class names in its Collection attribute.
/// </summary>
[CollectionDefinition(nameof(StoreFixture))]
public class StoreCollection : ICollectionFixture<StoreFixture>
{
}
