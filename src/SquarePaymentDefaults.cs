/*
 * Constant strings for the Square payment plugin: field names for the payment token, verification
 * token and payment note, a user agent string, the webhook route, and the plugin folder and DLL
 * file name.
 */
namespace MelveVo.Plugin.Payments.SquareWebPayments
{

    public static class SquarePaymentDefaults
    {
        public static string PaymentToken { get => "paymentToken"; }
        public static string VerificationToken { get => "verificationToken"; }
        public static string UserAgent { get => "SquarePlugin.nopCommerce-Standard-4.50.x"; }
        /// <summary>
        /// The route is relative and has no leading slash.
        /// </summary>
        public static string WebhookRoute { get => "Plugins/PaymentSquare/Webhook"; }
        public static string PaymentNote { get => "PaymentNote"; }

        public static string PluginFolder { get => "Payments.SquareWebPayments"; }
        public static string DLLFileName { get => "MelveVo.Plugin.Payments.SquareWebPayments.dll"; }

    }

}
