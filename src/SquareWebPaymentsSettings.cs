using Nop.Core.Configuration;
using MelveVo.Plugin.Payments.SquareWebPayments.Domain;

namespace MelveVo.Plugin.Payments.SquareWebPayments
{
    /// <summary>
    /// Represents settings of the Square Web Payments payment plugin
    /// </summary>
    public class SquareWebPaymentsSettings : ISettings
    {
        /// <summary>
        /// Gets or sets access token used to contact Square endpoints.
        /// </summary>
        public string PersonalAccessToken { get; set; }

        /// <summary>
        /// Gets or sets application_id used to contact Square endpoints.
        /// </summary>
        public string ApplicationID { get; set; }

        /// <summary>
        /// Gets or sets location_id used to indicate where transaction occurred.
        /// </summary>
        public string LocationId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use sandbox API.
        /// </summary>
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Gets or sets a value indicating transaction mode.
        /// </summary>
        public TransactMode TransactMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether additional fee is fixed value or percentage.
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }

        /// <summary>
        /// Gets or sets additional fee.
        /// </summary>
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Google Pay DigitalWallet is enabled
        /// </summary>
        public bool EnableGooglePay { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Apple Pay DigitalWallet is enabled
        /// </summary>
        public bool EnableApplePay { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Square Afterpay is enabled
        /// </summary>
        public bool EnableAfterpay { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether ACH bank transfer is enabled
        /// </summary>
        public bool EnableACHBankTransfer { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the plugin supports multiple currencies
        /// </summary>
        public bool SupportMultiCurrency { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show debug info
        /// </summary>
        public bool showDebugInfo { get; set; }
        /// <summary>
        /// Set to an empty string on install. InstallAsync sets only TransactMode, SerialNumber,
        /// AdditionalFee and showDebugInfo, so every other setting starts at its type default: null
        /// strings, false flags and a zero percentage flag.
        /// </summary>
        public string SerialNumber { get; set; }
    }
}
