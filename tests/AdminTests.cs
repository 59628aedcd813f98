/*
 * xUnit tests that drive the plug-in's admin side through the example store's HTTP endpoints and
 * check exact HTML fragments and stored settings. Every class in the StoreFixture collection
 * shares one store, so settings, the customer and the admin store scope carry over from test to
 * test. Most tests begin with the fixture's ConfigureAsync, passing only the fields under test.
 * Tests that change the shared customer or the store scope put them back in finally blocks, so
 * later tests see the defaults.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.SquareWebPayments;
using MelveVo.Plugin.Payments.SquareWebPayments.Domain;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Xunit;

namespace Tests;

[Collection(nameof(StoreFixture))]
public class AdminTests(StoreFixture store)
{
    [Fact]
    public async Task ConfigurePageListsTheActiveCardLocationsTheVersionAndTheLicenceStatus()
    {
        await store.ConfigureAsync();
        var client = store.Browser();
        // the processor's configuration page URL, as the plug-in list links it
        var url = Regex.Match(await client.GetStringAsync("/Admin/Common"), "href=\"([^\"]+)\">Configure<").Groups[1].Value;

        // The test follows whatever URL the plug-in list links as Configure, rather than a fixed
        // path.
        var html = await client.GetStringAsync(url);

        // The test name says these are the active locations: the two active ones are offered with
        // the main one selected, and the other two must not appear at all, not even as unselected
        // options.
        Assert.Contains("<option selected=\"selected\" value=\"LSANDBOXMAIN01\">Demo Store(Main Street)</option>", html);
        Assert.Contains("<option value=\"LSANDBOXMALL02\">Demo Store</option>", html);
        Assert.DoesNotContain("LSANDBOXSHUT03", html);
        Assert.DoesNotContain("LSANDBOXDEPOT4", html);
        Assert.Contains("<span id=\"square-version\">2022-03-16</span>", html);
        Assert.Contains("<span id=\"is-registered\">no</span>", html);
        Assert.Contains("<p class=\"notification-error\">The Square Web Payments plug-in is not registered", html);
    }

    [Fact]
    public async Task ASavedLocationThatIsNotActiveIsReplacedByTheFirstActiveOne()
    {
        await store.ConfigureAsync(("LocationId", "LSANDBOXSHUT03"));

        // The inactive id that was posted is not kept; the first active location is stored in its
        // place.
        Assert.Equal("LSANDBOXMAIN01", (await store.SettingsAsync()).LocationId);
    }

    [Fact]
    public async Task AWrongAccessTokenShowsTheLocationErrorAndThePageStillRenders()
    {
        var html = await store.ConfigureAsync(("PersonalAccessToken", "EAAAEwrong-token"));

        Assert.Contains("<p class=\"notification-error\">Get location error:This request could not be authorized in the Sandbox environment.</p>", html);
        // With a refused access token the location list is empty, yet the page still renders
        // around the error.
        Assert.Contains("<select id=\"LocationId\" name=\"LocationId\"></select>", html);
    }

    [Fact]
    public async Task WithoutManagePaymentMethodsEveryActionIsDenied()
    {
        await store.ConfigureAsync();
        var customer = store.Get<IRepository<Customer>>().Table.First();
        // The shared customer is changed in place; the finally block adds ManagePaymentMethods
        // back so later tests in the collection are authorized again.
        customer.PermissionSystemNames.Clear();
        try
        {
            var client = store.Browser();
            foreach (var action in new[] { "Configure", "GetLogFile", "ClearLogFile" })
                Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"/Admin/SquareWebPaymentsSettings/{action}")).StatusCode);
            // The refused POST answers with a plain "Access denied" body, and the unchanged
            // ApplicationID below shows that nothing was saved.
            Assert.Equal("Access denied", await StoreFixture.PostAsync(client, StoreFixture.ConfigureUrl, ("ApplicationID", "denied")));
            Assert.Equal("sandbox-sq0idb-app", (await store.SettingsAsync()).ApplicationID);
        }
        finally
        {
            customer.PermissionSystemNames.Add(StandardPermissionProvider.ManagePaymentMethods.SystemName);
        }
    }

    [Fact]
    public async Task SaveStoresEveryFieldAndTheSerialNumberThatTheLicenceCheckReadsAndRefuses()
    {
        var html = await store.ConfigureAsync(("ApplicationID", "sandbox-sq0idb-saved"), ("LocationId", "LSANDBOXMALL02"),
            ("TransactModeId", "1"), ("SupportMultiCurrency", "true"), ("EnableGooglePay", "true"), ("EnableApplePay", "true"),
            ("EnableAfterpay", "true"), ("EnableACHBankTransfer", "true"), ("AdditionalFee", "1.5"),
            ("AdditionalFeePercentage", "true"), ("showDebugInfo", "true"), ("SerialNumber", " SN-0001 "));

        Assert.Contains("<p class=\"notification-success\">The Square Web Payments settings have been saved.</p>", html);
        var settings = await store.SettingsAsync();
        // The serial number is stored trimmed, so " SN-0001 " becomes "SN-0001", and
        // TransactModeId 1 reads back as TransactMode.Authorize; UseSandbox is true although it
        // was not posted.
        Assert.Equal(("sandbox-sq0idb-saved", StoreFixture.SandboxToken, "LSANDBOXMALL02", TransactMode.Authorize, 1.5m, "SN-0001"),
            (settings.ApplicationID, settings.PersonalAccessToken, settings.LocationId, settings.TransactMode, settings.AdditionalFee, settings.SerialNumber));
        Assert.True(settings.UseSandbox && settings.SupportMultiCurrency && settings.EnableGooglePay && settings.EnableApplePay &&
            settings.EnableAfterpay && settings.EnableACHBankTransfer && settings.AdditionalFeePercentage && settings.showDebugInfo);

        // The licence check finds the saved serial under PluginLog.SystemName3 and still refuses
        // it: the page and TestDataPlugin.IsRegisted both report not registered.
        Assert.Equal("SN-0001", await store.Get<ISettingService>().GetSettingByKeyAsync<string>(PluginLog.SystemName3));
        Assert.Contains("<span id=\"is-registered\">no</span>", html);
        Assert.False(new TestDataPlugin().IsRegisted);
    }

    [Fact]
    public async Task AStoreScopeSavesTheOverriddenFieldsForItsStoreAndLeavesTheOthersShared()
    {
        await store.ConfigureAsync(("AdditionalFee", "1"));
        var client = store.Browser();
        // Sets the admin store scope to store 1 for the browser's customer; the finally block
        // posts 0 to return to the all-stores scope.
        await StoreFixture.PostAsync(client, "/Admin/Common/StoreScope", ("storeId", "1"));
        try
        {
            var html = await StoreFixture.PostAsync(client, StoreFixture.ConfigureUrl, ("ActiveStoreScopeConfiguration", "1"),
                ("ApplicationID", "store-one-app"), ("ApplicationID_OverrideForStore", "true"), ("AdditionalFee", "3"));

            // Store 1 gets its own ApplicationID because its override box was ticked, but
            // AdditionalFee stays at the shared 1 even though 3 was posted, because its box was
            // not ticked.
            Assert.Equal(("store-one-app", 1m), ((await store.SettingsAsync(1)).ApplicationID, (await store.SettingsAsync(1)).AdditionalFee));
            // Store 2 has no override, so it keeps reading the shared value.
            Assert.Equal("sandbox-sq0idb-app", (await store.SettingsAsync(2)).ApplicationID);
            Assert.Contains("name=\"ApplicationID_OverrideForStore\" value=\"true\" checked=\"checked\"", html);
            Assert.Contains("name=\"AdditionalFee_OverrideForStore\" value=\"true\" />", html);

            // saved again without the box: the store reads the shared value
            await StoreFixture.PostAsync(client, StoreFixture.ConfigureUrl, ("ApplicationID", "store-one-again"));
            Assert.Equal("sandbox-sq0idb-app", (await store.SettingsAsync(1)).ApplicationID);
        }
        finally
        {
            await StoreFixture.PostAsync(client, "/Admin/Common/StoreScope", ("storeId", "0"));
        }
    }

    [Fact]
    public async Task SystemWarningsShowTheLicenceWarning()
    {
        var html = await store.Browser().GetStringAsync("/Admin/Common/Warnings");

        Assert.Contains($"{PluginLog.SystemName} (Square Web Payments): the plug-in is not registered.", html);
    }
}
