// Stand-in for the Square .NET SDK and Square's servers: the client, APIs and models that SquarePaymentManager calls,
// doing the work in memory. Merchant accounts (access token, environment, locations) come from accounts.json;
// payments and refunds live in memory for the life of the process. Errors come as ApiException, as the SDK's do.
using System.Text.Json;
using Square.Exceptions;
using Square.Models;

namespace Square
{
    public enum Environment
    {
        Production,
        Sandbox
    }

    public class SquareClient
    {
        private SquareClient(SquareServer.Connection connection)
        {
            LocationsApi = new LocationsApi(connection);
            PaymentsApi = new PaymentsApi(connection);
            RefundsApi = new RefundsApi(connection);
        }

        /// <summary>The Square API version this client speaks</summary>
        public string SquareVersion => "2022-03-16";

        public LocationsApi LocationsApi { get; }
        public PaymentsApi PaymentsApi { get; }
        public RefundsApi RefundsApi { get; }

        public class Builder
        {
            private Square.Environment _environment = Square.Environment.Production;
            private string _accessToken;

            public Builder Environment(Square.Environment environment)
            {
                _environment = environment;
                return this;
            }

            public Builder AccessToken(string accessToken)
            {
                _accessToken = accessToken;
                return this;
            }

            /// <summary>Headers of the HTTP requests that the SDK sends: no HTTP here</summary>
            public Builder AddAdditionalHeader(string name, string value) => this;

            public SquareClient Build() => new(new SquareServer.Connection(_environment, _accessToken));
        }
    }

    public class LocationsApi
    {
        private readonly SquareServer.Connection _connection;

        internal LocationsApi(SquareServer.Connection connection) => _connection = connection;

        public Task<ListLocationsResponse> ListLocationsAsync() =>
            Task.FromResult(new ListLocationsResponse(SquareServer.Authorize(_connection).Locations));
    }

    public class PaymentsApi
    {
        private readonly SquareServer.Connection _connection;

        internal PaymentsApi(SquareServer.Connection connection) => _connection = connection;

        public CreatePaymentResponse CreatePayment(CreatePaymentRequest body) =>
            new(SquareServer.CreatePayment(SquareServer.Authorize(_connection), body));

        public Task<CompletePaymentResponse> CompletePaymentAsync(string paymentId, CompletePaymentRequest body) =>
            Task.FromResult(new CompletePaymentResponse(SquareServer.ChangeStatus(SquareServer.Authorize(_connection), paymentId, "COMPLETED")));

        public Task<CancelPaymentResponse> CancelPaymentAsync(string paymentId) =>
            Task.FromResult(new CancelPaymentResponse(SquareServer.ChangeStatus(SquareServer.Authorize(_connection), paymentId, "CANCELED")));

        public Task<GetPaymentResponse> GetPaymentAsync(string paymentId) =>
            Task.FromResult(new GetPaymentResponse(SquareServer.FindPayment(SquareServer.Authorize(_connection), paymentId)));
    }

    public class RefundsApi
    {
        private readonly SquareServer.Connection _connection;

        internal RefundsApi(SquareServer.Connection connection) => _connection = connection;

        public Task<RefundPaymentResponse> RefundPaymentAsync(RefundPaymentRequest body) =>
            Task.FromResult(new RefundPaymentResponse(SquareServer.RefundPayment(SquareServer.Authorize(_connection), body)));

        public Task<GetPaymentRefundResponse> GetPaymentRefundAsync(string refundId) =>
            Task.FromResult(new GetPaymentRefundResponse(SquareServer.GetRefund(SquareServer.Authorize(_connection), refundId)));
    }

    /// <summary>Square's servers, in memory: accounts from accounts.json, payments and refunds kept per account</summary>
    internal static class SquareServer
    {
        internal record Connection(Environment Environment, string AccessToken);

        internal record Account(string AccessToken, string Environment, IList<Location> Locations);

        private static readonly object Lock = new();
        private static readonly Dictionary<string, (Account Account, Payment Payment)> Payments = new();
        private static readonly Dictionary<string, (Account Account, PaymentRefund Refund)> Refunds = new();

        private static readonly Lazy<IList<Account>> Accounts = new(() => JsonSerializer.Deserialize<List<Account>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Square", "accounts.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));

        private static ApiException Fail(int responseCode, string category, string code, string detail) =>
            new(detail, responseCode, new List<Error> { new(category, code, detail) });

        private static ApiException BadRequest(string code, string detail) => Fail(400, "INVALID_REQUEST_ERROR", code, detail);

        internal static Account Authorize(Connection connection) =>
            Accounts.Value.FirstOrDefault(account => account.AccessToken == connection.AccessToken &&
                account.Environment.Equals(connection.Environment.ToString(), StringComparison.InvariantCultureIgnoreCase))
            ?? throw Fail(401, "AUTHENTICATION_ERROR", "UNAUTHORIZED", $"This request could not be authorized in the {connection.Environment} environment.");

        internal static Payment CreatePayment(Account account, CreatePaymentRequest request)
        {
            // Any non-blank source_id is accepted and charged, whereas Square validates the card
            // nonce or other source and can decline it with a payment error.
            if (string.IsNullOrWhiteSpace(request.SourceId))
                throw BadRequest("MISSING_REQUIRED_PARAMETER", "Field must be set: source_id.");
            if (request.AmountMoney?.Amount is not > 0)
                throw BadRequest("INVALID_VALUE", "amount_money.amount must be greater than 0.");
            // With no location ID the first ACTIVE location listed in accounts.json is taken,
            // whereas Square uses the seller's main location.
            var location = account.Locations.FirstOrDefault(l => l.Status == "ACTIVE" && (string.IsNullOrEmpty(request.LocationId) || l.Id == request.LocationId))
                ?? throw BadRequest("INVALID_VALUE", $"Location '{request.LocationId}' is not an active location of this account.");

            // The idempotency key, verification token and billing and shipping addresses are
            // ignored, so repeating a request creates a second payment, whereas Square returns the
            // first payment again for a reused key.
            var payment = new Payment(Guid.NewGuid().ToString("N"), request.Autocomplete ?? true ? "COMPLETED" : "APPROVED",
                request.AmountMoney, new Money(0, request.AmountMoney.Currency), location.Id, request.ReferenceId, request.Note, request.BuyerEmailAddress);
            lock (Lock)
                Payments[payment.Id] = (account, payment);
            return payment;
        }

        internal static Payment FindPayment(Account account, string paymentId)
        {
            lock (Lock)
                return paymentId != null && Payments.TryGetValue(paymentId, out var entry) && entry.Account == account
                    ? entry.Payment
                    : throw Fail(404, "INVALID_REQUEST_ERROR", "NOT_FOUND", $"Could not find payment with id: {paymentId}");
        }

        /// <summary>Completes or cancels an APPROVED payment</summary>
        internal static Payment ChangeStatus(Account account, string paymentId, string status)
        {
            lock (Lock)
            {
                var payment = FindPayment(account, paymentId);
                if (payment.Status != "APPROVED")
                    throw BadRequest("BAD_REQUEST", $"Payment {paymentId} is {payment.Status}: only an APPROVED payment can become {status}.");
                Payments[paymentId] = (account, payment = payment with { Status = status });
                return payment;
            }
        }

        internal static PaymentRefund RefundPayment(Account account, RefundPaymentRequest request)
        {
            lock (Lock)
            {
                var payment = FindPayment(account, request.PaymentId);
                if (payment.Status != "COMPLETED")
                    throw BadRequest("BAD_REQUEST", $"Payment {payment.Id} is {payment.Status}: only a COMPLETED payment can be refunded.");
                if (request.AmountMoney?.Currency != payment.AmountMoney.Currency)
                    throw BadRequest("INVALID_CURRENCY", $"The refund's currency must be the payment's ({payment.AmountMoney.Currency}).");
                var refundable = payment.AmountMoney.Amount - payment.RefundedMoney.Amount;
                if (request.AmountMoney.Amount is not > 0 || request.AmountMoney.Amount > refundable)
                    throw BadRequest("REFUND_AMOUNT_INVALID", $"The refund amount must be greater than 0 and at most {refundable}.");

                Payments[payment.Id] = (account, payment with { RefundedMoney = payment.RefundedMoney with { Amount = payment.RefundedMoney.Amount + request.AmountMoney.Amount } });
                // The refund's idempotency key is ignored too, so each repeated call records a new
                // refund and lowers the refundable amount again, whereas Square returns the
                // earlier refund for a reused key.
                var refund = new PaymentRefund(Guid.NewGuid().ToString("N"), "PENDING", request.AmountMoney, payment.Id);
                Refunds[refund.Id] = (account, refund);
                return refund;
            }
        }

        /// <summary>Reads a refund; a PENDING refund has been processed by the time it is read again</summary>
        internal static PaymentRefund GetRefund(Account account, string refundId)
        {
            lock (Lock)
            {
                if (!Refunds.TryGetValue(refundId, out var entry) || entry.Account != account)
                    throw Fail(404, "INVALID_REQUEST_ERROR", "NOT_FOUND", $"Could not find refund with id: {refundId}");
                // Square completes a refund only once it settles, so a real read can keep
                // returning PENDING or end as FAILED or REJECTED, while here any read returns
                // COMPLETED.
                var refund = entry.Refund with { Status = "COMPLETED" };
                Refunds[refundId] = (account, refund);
                return refund;
            }
        }
    }
}

namespace Square.Exceptions
{
    public class ApiException : Exception
    {
        public ApiException(string reason, int responseCode, IList<Error> errors) : base(reason)
        {
            ResponseCode = responseCode;
            Errors = errors;
        }

        public int ResponseCode { get; }
        public IList<Error> Errors { get; }
    }
}

namespace Square.Models
{
    public record Error(string Category, string Code, string Detail);

    public record Money(long? Amount, string Currency);

    public record Location(string Id, string Name, string BusinessName, string Status, IList<string> Capabilities);

    public record Address(string AddressLine1 = null, string AddressLine2 = null, string AddressLine3 = null,
        string Locality = null, string Sublocality = null, string Sublocality2 = null, string Sublocality3 = null,
        string AdministrativeDistrictLevel1 = null, string AdministrativeDistrictLevel2 = null, string AdministrativeDistrictLevel3 = null,
        string PostalCode = null, string Country = null, string FirstName = null, string LastName = null);

    public record Payment(string Id, string Status, Money AmountMoney, Money RefundedMoney, string LocationId,
        string ReferenceId, string Note, string BuyerEmailAddress);

    public record PaymentRefund(string Id, string Status, Money AmountMoney, string PaymentId);

    public record CreatePaymentRequest
    {
        public string SourceId { get; init; }
        public string IdempotencyKey { get; init; }
        public Money AmountMoney { get; init; }
        public bool? Autocomplete { get; init; }
        public string LocationId { get; init; }
        public string ReferenceId { get; init; }
        public string VerificationToken { get; init; }
        public string BuyerEmailAddress { get; init; }
        public Address BillingAddress { get; init; }
        public Address ShippingAddress { get; init; }
        public string Note { get; init; }

        public class Builder
        {
            private CreatePaymentRequest _request;

            public Builder(string sourceId, string idempotencyKey, Money amountMoney) =>
                _request = new CreatePaymentRequest { SourceId = sourceId, IdempotencyKey = idempotencyKey, AmountMoney = amountMoney };

            private Builder Set(CreatePaymentRequest request)
            {
                _request = request;
                return this;
            }

            public Builder SourceId(string sourceId) => Set(_request with { SourceId = sourceId });
            public Builder Autocomplete(bool? autocomplete) => Set(_request with { Autocomplete = autocomplete });
            public Builder LocationId(string locationId) => Set(_request with { LocationId = locationId });
            public Builder ReferenceId(string referenceId) => Set(_request with { ReferenceId = referenceId });
            public Builder VerificationToken(string verificationToken) => Set(_request with { VerificationToken = verificationToken });
            public Builder BuyerEmailAddress(string buyerEmailAddress) => Set(_request with { BuyerEmailAddress = buyerEmailAddress });
            public Builder BillingAddress(Address billingAddress) => Set(_request with { BillingAddress = billingAddress });
            public Builder ShippingAddress(Address shippingAddress) => Set(_request with { ShippingAddress = shippingAddress });
            public Builder Note(string note) => Set(_request with { Note = note });
            public CreatePaymentRequest Build() => _request;
        }
    }

    public record CompletePaymentRequest
    {
        public class Builder
        {
            public CompletePaymentRequest Build() => new();
        }
    }

    public record RefundPaymentRequest
    {
        public RefundPaymentRequest(string idempotencyKey, Money amountMoney, string paymentId)
        {
            IdempotencyKey = idempotencyKey;
            AmountMoney = amountMoney;
            PaymentId = paymentId;
        }

        public string IdempotencyKey { get; }
        public Money AmountMoney { get; }
        public string PaymentId { get; }
    }

    public abstract record SquareResponse
    {
        public IList<Error> Errors { get; init; }
    }

    public record ListLocationsResponse(IList<Location> Locations) : SquareResponse;

    public record CreatePaymentResponse(Payment Payment) : SquareResponse;

    public record CompletePaymentResponse(Payment Payment) : SquareResponse;

    public record CancelPaymentResponse(Payment Payment) : SquareResponse;

    public record GetPaymentResponse(Payment Payment) : SquareResponse;

    public record RefundPaymentResponse(PaymentRefund Refund) : SquareResponse;

    public record GetPaymentRefundResponse(PaymentRefund Refund) : SquareResponse;
}
