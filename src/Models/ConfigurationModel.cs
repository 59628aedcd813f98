/*
 * Holds the values edited on the Square Web Payments admin settings form. It is a nopCommerce
 * model record implementing ISettingsModel, with no logic beyond its constructor. Most settings
 * come as a pair: the value plus a bool flag whose name ends in _OverrideForStore, read together
 * with ActiveStoreScopeConfiguration. The two list properties supply dropdown options for
 * LocationId and TransactModeId.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.SquareWebPayments.Models;

/// <summary>
/// Represents a configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel, ISettingsModel
{
    #region Ctor

    /// <summary>
    /// Only Locations is created here, so it starts empty rather than null and can be enumerated
    /// before any locations are added. TransactModeValues gets no default and stays null until
    /// something assigns it.
    /// </summary>
    public ConfigurationModel()
    {
        Locations = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// An int store scope shared by the form; every _OverrideForStore flag below is read against
    /// it.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.ApplicationID")]
    public string ApplicationID { get; set; }
    public bool ApplicationID_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.PersonalAccessToken")]
    public string PersonalAccessToken { get; set; }
    public bool PersonalAccessToken_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.LocationId")]
    public string LocationId { get; set; }
    public bool LocationId_OverrideForStore { get; set; }
    /// <summary>
    /// Options for the LocationId dropdown: LocationId holds the chosen value, and this list only
    /// supplies the choices.
    /// </summary>
    public IList<SelectListItem> Locations { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.UseSandbox")]
    public bool UseSandbox { get; set; }
    public bool UseSandbox_OverrideForStore { get; set; }


    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.SupportMultiCurrency")]
    public bool SupportMultiCurrency { get; set; }
    public bool SupportMultiCurrency_OverrideForStore { get; set; }


    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.TransactMode")]
    public int TransactModeId { get; set; }
    public bool TransactModeId_OverrideForStore { get; set; }
    /// <summary>
    /// Options for TransactModeId; the selected value is stored as an int id, not as an enum.
    /// </summary>
    public SelectList TransactModeValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.EnableGooglePay")]
    public bool EnableGooglePay { get; set; }
    public bool EnableGooglePay_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.EnableApplePay")]
    public bool EnableApplePay { get; set; }
    public bool EnableApplePay_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.EnableAfterpay")]
    public bool EnableAfterpay { get; set; }
    public bool EnableAfterpay_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.EnableACHBankTransfer")]
    public bool EnableACHBankTransfer { get; set; }
    public bool EnableACHBankTransfer_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.AdditionalFee")]
    public decimal AdditionalFee { get; set; }
    public bool AdditionalFee_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.AdditionalFeePercentage")]
    public bool AdditionalFeePercentage { get; set; }
    public bool AdditionalFeePercentage_OverrideForStore { get; set; }

    /// <summary>
    /// This property and the ones after it have no _OverrideForStore flag, so nothing here ties
    /// them to ActiveStoreScopeConfiguration.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.WebhookUrl")]
    public string WebhookUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.SquareVersion")]
    public string SquareVersion { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SquareWebPayments.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// A plain flag with no display-name attribute, unlike the properties above it.
    /// </summary>
    public bool IsRegisted { get; set; }

    #endregion
}
