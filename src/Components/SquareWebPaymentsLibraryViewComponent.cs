using MelveVo.Plugin.Payments.SquareWebPayments.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using Nop.Web.Framework.Components;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SquareWebPayments.Components;

/// <summary>
/// Represents the square payment library view component
/// </summary>
[ViewComponent(Name = "SquareWebPaymentsLibrary")]
public class SquareWebPaymentsLibraryViewComponent : NopViewComponent
{
    #region Fields

    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly SquareWebPaymentsSettings _squarePaymentSettings;

    #endregion

    #region Ctor

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="paymentPluginManager">Payment plugin manager</param>
    /// <param name="storeContext">Store context</param>
    /// <param name="workContext">Work context</param>
    /// <param name="squarePaymentSettings">Square payment settings</param>
    public SquareWebPaymentsLibraryViewComponent(IPaymentPluginManager paymentPluginManager,
        IStoreContext storeContext,
        IWorkContext workContext,
        SquareWebPaymentsSettings squarePaymentSettings)
    {
        _paymentPluginManager = paymentPluginManager;
        _storeContext = storeContext;
        _workContext = workContext;
        _squarePaymentSettings = squarePaymentSettings;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">Additional data</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the view component result
    /// </returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        if (!((string)RouteData.Values["controller"]).ToLower().Contains("checkout"))
            return Content(string.Empty);

        if (!await _paymentPluginManager
            .IsPluginActiveAsync(PluginLog.SystemName, 
                await _workContext.GetCurrentCustomerAsync(), 
                (await _storeContext.GetCurrentStoreAsync()).Id))
            return Content(string.Empty);

        var model = new SquarePaymentLibraryModel
        {
            UseSandbox = _squarePaymentSettings.UseSandbox
        };

        return View("~/Plugins/Payments.SquareWebPayments/Views/SquareWebPaymentsLibrary.cshtml", model);
    }

    #endregion
}
