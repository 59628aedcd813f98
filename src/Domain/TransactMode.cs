namespace MelveVo.Plugin.Payments.SquareWebPayments.Domain
{
    /// <summary>
    /// Represents a transaction mode
    /// </summary>
    public enum TransactMode
    {
        /// <summary>
        /// Authorize only; the payment is captured later
        /// </summary>
        Authorize = 1,

        /// <summary>
        /// Authorize and capture at once
        /// </summary>
        AuthorizeAndCapture = 2
    }
}
