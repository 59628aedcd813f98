/*
 * Runs the admin settings page for the Square Web Payments plugin, plus two actions that clear or
 * download the plugin's own log file. The GET Configure action loads settings for the active store
 * scope and builds the view model. When an access token is set, it fills the location list from
 * Square, and it raises registration and plugin-copy warnings. The POST action writes the model
 * back to settings, clears the settings cache, refreshes registration state and then renders
 * through the GET action. Debug logging is switched on once, in the constructor, from the injected
 * settings, and every logging path checks that flag.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using MelveVo.Plugin.Payments.SquareWebPayments.Models;
using MelveVo.Plugin.Payments.SquareWebPayments.Domain;
using MelveVo.Plugin.Payments.SquareWebPayments.Services;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Logging;
using Nop.Core.Infrastructure;
using Microsoft.AspNetCore.Mvc.Filters;

namespace MelveVo.Plugin.Payments.SquareWebPayments.Controllers;

/// <summary>
/// Both attributes limit the controller to the admin area. Each action still checks the
/// ManagePaymentMethods permission itself and returns AccessDeniedView when the check fails.
/// </summary>
[AuthorizeAdmin]
[Area(AreaNames.ADMIN)]
public class SquareWebPaymentsSettingsController : BasePluginController
{
    private readonly ISettingService _settingService;
    private readonly IPermissionService _permissionService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly IWebHelper _webHelper;
    private readonly SquarePaymentManager _squarePaymentManager;
    /// <summary>
    /// Built with new() for each controller instance rather than injected. Its registration fields
    /// feed both the page model and the warnings from CheckRegistedAsync, and the POST refreshes it
    /// before the page is rebuilt.
    /// </summary>
    private readonly TestDataPlugin _testDataPlugin;
    /// <summary>
    /// Read once in the constructor from the injected settings. A POST that changes showDebugInfo
    /// does not change this flag for the rest of that request.
    /// </summary>
    private bool _isDebugRequest = false;
    /// <summary>
    /// The logger receives the same debug flag. ClearLogFile and GetLogFile use it whatever the
    /// flag's value.
    /// </summary>
    private readonly ZENDATRALogger _zendatraLogger;

    public SquareWebPaymentsSettingsController(
            ISettingService settingService,
            IPermissionService permissionService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            IStoreService storeService,
            IWebHelper webHelper,
            SquarePaymentManager squarePaymentManager,
            SquareWebPaymentsSettings squarePaymentSettings)
    {
        _settingService = settingService;
        _permissionService = permissionService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _storeService = storeService;
        _webHelper = webHelper;
        _squarePaymentManager = squarePaymentManager;
        _testDataPlugin = new();
        _isDebugRequest = squarePaymentSettings.showDebugInfo;
        _zendatraLogger = new(_isDebugRequest);
    }

    /// <summary>
    /// Does nothing unless debug is on, so callers can log without checking the flag themselves.
    /// </summary>
    private async Task LogDebugMessageAsync(string message)
    {
        if (_isDebugRequest && _zendatraLogger is not null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Concatenates the content as-is into the body of a minimal HTML document titled Error.
    /// </summary>
    private string GetResponse(string content)
    {
        return "<!DOCTYPE html><html lang=\"en\"><head><title>Error</title></head><body>" + content + "</body></html>";
    }
    /// <summary>
    /// Notifications default to dismissable. They pile up across the request, so a POST that
    /// re-renders through Configure shows both its own messages and those from the GET path.
    /// </summary>
    private void ErrorNotification(string message, bool isDismiss = true)
    {
        this._notificationService.ErrorNotification(message, isDismiss);
    }

    private void SuccessNotification(string message, bool isDismiss = true)
    {
        this._notificationService.SuccessNotification(message, isDismiss);
    }

    /// <summary>
    /// Expiry is checked first, so an expired registration shows only the period error even when it
    /// is also unregistered. A registration that is valid and not expired shows nothing.
    /// </summary>
    private async Task CheckRegistedAsync()
    {
        if (_testDataPlugin.IsExpired)
        {
            var msg = await _localizationService.GetResourceAsync("RegistedPeriodError");
            this.ErrorNotification(msg);
        }
        else if (!_testDataPlugin.IsRegisted)
        {
            var msg = await _localizationService.GetResourceAsync("RegistedError");
            this.ErrorNotification(msg);
        }
    }

    private async Task<IList<string>> CheckModifiedFilesAsync()
    {
        var modifiedFiles = new List<string>();

        var strInfo = new StringBuilder();
        var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
        var filePath = fileProvider.MapPath(SquarePaymentDefaults.PluginFolder);
        var currentDll = fileProvider.Combine(filePath, SquarePaymentDefaults.DLLFileName);
        // Starts at 0.0. If the installed DLL is missing or its version cannot be parsed, no
        // parsable version compares lower, so only copies with unparsable versions get listed.
        var currentVersion = new Version();
        if (fileProvider.FileExists(currentDll))
        {
            try
            {
                // A null or non-numeric FileVersion makes the Version constructor throw, and the
                // empty catch keeps the 0.0 default.
                currentVersion = new(FileVersionInfo.GetVersionInfo(currentDll).FileVersion);
            }
            catch { }
        }
        var shadowPath = fileProvider.MapPath(NopPluginDefaults.ShadowCopyPath);
        strInfo.AppendLine($"ori === file path: {currentDll}, version: {currentVersion}");

        // Enumerates folders recursively. Only the shadow-copy folder and the plugin's own folder
        // are skipped by exact case-insensitive match, so folders nested beneath either are still
        // scanned.
        foreach (var item in fileProvider.GetDirectories(fileProvider.MapPath(NopPluginDefaults.Path), "*", true))
        {
            if (item.Equals(shadowPath, StringComparison.InvariantCultureIgnoreCase))
            {
                continue;
            }
            if (item.Equals(filePath, StringComparison.InvariantCultureIgnoreCase))
            {
                continue;
            }
            var dllfile = fileProvider.Combine(item, SquarePaymentDefaults.DLLFileName);
            if (fileProvider.FileExists(dllfile))
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(dllfile).FileVersion;
                strInfo.AppendLine($"New === file path: {dllfile}, version: {fileVersion}");
                try
                {
                    // A version string that fails to parse throws here, and the catch below treats
                    // that copy the same as an older one.
                    if (new Version(fileVersion).CompareTo(currentVersion) < 0)
                    {
                        strInfo.AppendLine($"========= file: {dllfile} version: {fileVersion} previous version =======");
                        modifiedFiles.Add(dllfile);
                    }
                }
                catch

                {
                    strInfo.AppendLine($"========= file: {dllfile} version: {fileVersion} previous version =======");
                    modifiedFiles.Add(dllfile);
                }
            }
        }
        // The report is always built but is written only when debug logging is on.
        if (_isDebugRequest)
            await LogDebugMessageAsync(strInfo.ToString());

        return modifiedFiles;
    }

    /// <summary>
    /// Builds the settings page. It runs both for a direct visit and at the end of a POST.
    /// </summary>
    public async Task<IActionResult> Configure()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
            return AccessDeniedView();

        // Runs on every page load, before any localized resource is read in this action.
        await InstallLocaleResources.UpdateAsync();

        // load settings for a chosen store scope
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // In nopCommerce, scope 0 means all stores. A store scope loads that store's overrides on
        // top of the defaults.
        var squarePaymentSettings = await _settingService.LoadSettingAsync<SquareWebPaymentsSettings>(storeScope);

        var storeLocation = _webHelper.GetStoreLocation();
        if (storeScope > 0)
        {
            var store = await _storeService.GetStoreByIdAsync(storeScope);
            var url = store.Url.Trim();
        }

        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            ApplicationID = squarePaymentSettings.ApplicationID,
            PersonalAccessToken = squarePaymentSettings.PersonalAccessToken,
            LocationId = squarePaymentSettings.LocationId,

            UseSandbox = squarePaymentSettings.UseSandbox,
            SupportMultiCurrency = squarePaymentSettings.SupportMultiCurrency,
            TransactModeId = (int)squarePaymentSettings.TransactMode,
            TransactModeValues = await squarePaymentSettings.TransactMode.ToSelectListAsync(),

            EnableGooglePay = squarePaymentSettings.EnableGooglePay,
            EnableApplePay = squarePaymentSettings.EnableApplePay,
            EnableAfterpay = squarePaymentSettings.EnableAfterpay,
            EnableACHBankTransfer = squarePaymentSettings.EnableACHBankTransfer,

            AdditionalFee = squarePaymentSettings.AdditionalFee,
            AdditionalFeePercentage = squarePaymentSettings.AdditionalFeePercentage,

            showDebugInfo = squarePaymentSettings.showDebugInfo,
            SerialNumber = squarePaymentSettings.SerialNumber,

            IsRegisted = _testDataPlugin.IsRegisted,
            StoreUrl = _testDataPlugin.StoreUrl
        };
        // Square locations
        if (!string.IsNullOrEmpty(model.PersonalAccessToken))
        {
            // The client is created here only to show its SquareVersion on the page.
            var apiService = _squarePaymentManager.CreateSquareClient(squarePaymentSettings);
            model.SquareVersion = apiService.SquareVersion;
            // Get the available locations.
            var (locations, error) = await _squarePaymentManager.GetActiveLocationsAsync(squarePaymentSettings);
            // An empty error means the location call succeeded.
            if (string.IsNullOrWhiteSpace(error))
            {
                model.Locations = locations.Select(location =>
                {
                    // Adds the location name in parentheses when it differs from the business
                    // name, using a case-sensitive comparison. "Acme" with "Downtown" becomes
                    // "Acme(Downtown)", while "Acme" with "Acme" stays "Acme".
                    string businessName = location.BusinessName;
                    if (!location.Name.Equals(location.BusinessName))
                        businessName += $"({location.Name})";
                    var squareLocation = new SelectListItem()
                    {
                        Text = businessName,
                        Value = location.Id
                    };
                    return squareLocation;
                }).ToList();
                // refresh location
                if (locations.Any() && !locations.Any(l => l.Id == squarePaymentSettings.LocationId))
                {
                    // set default
                    var location = locations.First();
                    squarePaymentSettings.LocationId = location.Id;
                    model.LocationId = location.Id;
                    // The override flag passed is whether a value already exists for this scope.
                    // An existing per-store value is therefore updated in place rather than
                    // removed, and at scope 0 the default is written.
                    await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.LocationId, await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.LocationId, storeScope), storeScope, false);
                }
            }
            else
            {
                this.ErrorNotification($"Get location error:{error}");
            }
        }


        // Override checkboxes only mean something for a specific store, so they keep their
        // defaults at scope 0.
        if (storeScope > 0)
        {
            model.ApplicationID_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.ApplicationID, storeScope);
            model.PersonalAccessToken_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.PersonalAccessToken, storeScope);
            model.LocationId_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.LocationId, storeScope);
            model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.UseSandbox, storeScope);
            model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.SupportMultiCurrency, storeScope);
            model.EnableGooglePay_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.EnableGooglePay, storeScope);
            model.EnableApplePay_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.EnableApplePay, storeScope);
            model.EnableAfterpay_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.EnableAfterpay, storeScope);
            model.EnableACHBankTransfer_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.EnableACHBankTransfer, storeScope);
            model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.TransactMode, storeScope);
            model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.AdditionalFee, storeScope);
            model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.AdditionalFeePercentage, storeScope);
        }

        await CheckRegistedAsync();

        //check if plugin modifed
        var modifiedFiles = await CheckModifiedFilesAsync();
        // The null-conditional guard treats a null list as empty.
        if (modifiedFiles?.Any() ?? false)
        {
            var msg = await _localizationService.GetResourceAsync("PluginModifiedError");
            this.ErrorNotification(msg);
            foreach (var file in modifiedFiles)
            {
                // Adds one notification per flagged file path, after the general warning.
                this.ErrorNotification($"Modified file{file}");
            }
        }

        return View("~/Plugins/Payments.SquareWebPayments/Views/Configure.cshtml", model);
    }

    /// <summary>
    /// Saves the posted settings for the active store scope.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
            return AccessDeniedView();

        // The GET action rebuilds the model from stored settings, so the posted values are not
        // shown back when validation fails.
        if (!ModelState.IsValid)
            return await Configure();

        // load settings for a chosen store scope
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var squarePaymentSettings = await _settingService.LoadSettingAsync<SquareWebPaymentsSettings>(storeScope);

        var storeLocation = _webHelper.GetStoreLocation();
        if (storeScope > 0)
        {
            var store = await _storeService.GetStoreByIdAsync(storeScope);
            var url = store.Url.Trim();
        }

        squarePaymentSettings.ApplicationID = model.ApplicationID;
        squarePaymentSettings.PersonalAccessToken = model.PersonalAccessToken;
        squarePaymentSettings.LocationId = model.LocationId;
        squarePaymentSettings.UseSandbox = model.UseSandbox;
        squarePaymentSettings.SupportMultiCurrency = model.SupportMultiCurrency;
        squarePaymentSettings.TransactMode = (TransactMode)model.TransactModeId;

        squarePaymentSettings.EnableGooglePay = model.EnableGooglePay;
        squarePaymentSettings.EnableApplePay = model.EnableApplePay;
        squarePaymentSettings.EnableAfterpay = model.EnableAfterpay;
        squarePaymentSettings.EnableACHBankTransfer = model.EnableACHBankTransfer;

        squarePaymentSettings.AdditionalFee = model.AdditionalFee;
        squarePaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;

        squarePaymentSettings.showDebugInfo = model.showDebugInfo;
        // A null or empty serial number is stored as "", and any other value is trimmed.
        squarePaymentSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

        // These three writes always use store 0, so debug mode and the serial number are global
        // whatever the scope. The serial number is also copied under the PluginLog.SystemName3
        // key.
        await _settingService.SaveSettingAsync(squarePaymentSettings, x => x.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(squarePaymentSettings, x => x.SerialNumber, 0, false);
        await _settingService.SetSettingAsync(PluginLog.SystemName3, squarePaymentSettings.SerialNumber, 0, false);

        // With scope 0 these write the default value. With a store, nopCommerce writes the store
        // value when the override box is checked and deletes any existing store value when it is
        // not.
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.ApplicationID, model.ApplicationID_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.PersonalAccessToken, model.PersonalAccessToken_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.LocationId, model.LocationId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.EnableGooglePay, model.EnableGooglePay_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.EnableApplePay, model.EnableApplePay_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.EnableAfterpay, model.EnableAfterpay_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.EnableACHBankTransfer, model.EnableACHBankTransfer_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

        // now clear settings cache
        await _settingService.ClearCacheAsync();

        // Runs after the serial number is saved, so the rebuilt page and its registration warnings
        // reflect the new value.
        await _testDataPlugin.RefreshRegisterAsync();

        var resultStr = await _localizationService.GetResourceAsync("Plugins.Payments.SquareWebPayments.Configuration.Updated");
        this.SuccessNotification(resultStr);

        // Renders the page directly rather than redirecting, so the success message and any GET
        // warnings appear in this same response.
        return await Configure();
    }


    /// <summary>
    /// Clears the plugin's own log file and then returns to the admin system log list.
    /// </summary>
    public async Task<IActionResult> ClearLogFile()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
            return AccessDeniedView();

        _zendatraLogger.ClearLogFile();

        return RedirectToAction("List", "Log", new { area = AreaNames.ADMIN });
    }

    public async Task<IActionResult> GetLogFile()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
            return AccessDeniedView();
        // When the logger returns null, the admin log list is shown instead. Otherwise the bytes
        // are sent as a plain-text download named after the log file.
        var logInfo = await _zendatraLogger.ReadAllBytesAsync();

        if (logInfo is not null)
            return File(logInfo, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
        else
            return RedirectToAction("List", "Log", new { area = AreaNames.ADMIN });
    }
}
