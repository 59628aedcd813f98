/*
 * Drives the plug-in's uninstall and install through admin endpoints of the shared store and
 * checks the outcome in the localization and setting services and the repositories. Both tests
 * restore the store in finally blocks.
 */
using MelveVo.Plugin.Payments.SquareWebPayments;
using MelveVo.Plugin.Payments.SquareWebPayments.Domain;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace Tests;

[Collection(nameof(StoreFixture))]
public class InstallTests(StoreFixture store)
{
    /// <summary>
    /// A resource name present both in the de-DE file written below and in the default resources,
    /// so one lookup per language shows which value each language received.
    /// </summary>
    private const string Updated = "Plugins.Payments.SquareWebPayments.Configuration.Updated";

    [Fact]
    public async Task InstallGivesEachLanguageItsFileSavesDefaultSettingsAndActivatesThePlugin()
    {
        var german = new Language { LanguageCulture = "de-DE" };
        // The file name carries the same culture as the language inserted below, and it is written
        // before the reinstall so the install can pick it up.
        var file = Path.Combine(AppContext.BaseDirectory, "MelveVo", "Localization", "SquareWebPayments.de-DE.xml");
        await File.WriteAllTextAsync(file, $"<Language><LocaleResource Name=\"{Updated}\"><Value>Gespeichert</Value></LocaleResource></Language>");
        await store.Get<IRepository<Language>>().InsertAsync(german);
        try
        {
            var client = store.Browser();
            await client.PostAsync("/Admin/Common/Uninstall", null);
            // Uninstalling first makes the install run afresh, after the new language and file
            // already exist.
            await client.PostAsync("/Admin/Common/Install", null);

            var localization = store.Get<ILocalizationService>();
            Assert.Equal("Gespeichert", (await localization.GetLocaleStringResourceByNameAsync(Updated, german.Id)).ResourceValue);
            // Language 1 must still get the default English value, not the German one.
            Assert.Equal("The Square Web Payments settings have been saved.", (await localization.GetLocaleStringResourceByNameAsync(Updated, 1)).ResourceValue);
            // a resource that the de-DE file lacks: the first file's value
            Assert.NotNull(await localization.GetLocaleStringResourceByNameAsync("Payment.Square.PaymentToken.Required", german.Id));

            var settingService = store.Get<ISettingService>();
            // The defaults saved by install are read for all stores, since SettingsAsync loads
            // store 0 unless told otherwise.
            Assert.Equal(TransactMode.AuthorizeAndCapture, (await store.SettingsAsync()).TransactMode);
            Assert.Contains(PluginLog.SystemName, (await settingService.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
            Assert.Contains(PluginLog.SystemName, (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
        }
        finally
        {
            // Cleanup runs even when an assertion fails, so the extra language and file never leak
            // into other tests.
            File.Delete(file);
            await store.Get<IRepository<Language>>().DeleteAsync(german);
        }
    }

    [Fact]
    public async Task UninstallRemovesResourcesSettingsAndActivation()
    {
        var client = store.Browser();
        try
        {
            await client.PostAsync("/Admin/Common/Uninstall", null);

            Assert.DoesNotContain(store.Get<IRepository<LocaleStringResource>>().Table, resource => resource.ResourceName.Contains("Square"));
            Assert.DoesNotContain(store.Get<IRepository<Setting>>().Table, setting => setting.Name.StartsWith("squarewebpaymentssettings."));
            var settingService = store.Get<ISettingService>();
            Assert.DoesNotContain(PluginLog.SystemName, (await settingService.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
            Assert.DoesNotContain(PluginLog.SystemName, (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
        }
        finally
        {
            // Reinstall so tests that run after this one find the plug-in present.
            await client.PostAsync("/Admin/Common/Install", null);
        }
    }
}
