namespace MelveVo.Plugin.Payments.SquareWebPayments.Domain
{
    /// <summary>
    /// Represents the tokens that the Square payment form posts
    /// </summary>
    public class SquarePaymentToken
    {
        /// <summary>
        /// Gets or sets the payment source token (card nonce)
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Gets or sets the buyer verification token
        /// </summary>
        public string VerificationToken { get; set; }
    }
}
