/*
 * Record holding a single flag, UseSandbox, which stays false unless a caller sets it.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SquareWebPayments.Models
{
    public record SquarePaymentLibraryModel : BaseNopModel
    {
        #region Properties
        public bool UseSandbox { get; set; }
        #endregion
    }
}
