namespace MelveVo.Plugin.Payments.SquareWebPayments.Domain
{
    /// <summary>
    /// Represents the errors that the Square payment form posts
    /// </summary>
    public class SquarePaymentErrorResponse
    {
        /// <summary>
        /// Gets or sets the errors text
        /// </summary>
        public string Errors { get; set; }
    }
}
