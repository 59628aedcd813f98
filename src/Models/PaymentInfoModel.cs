/*
 * Plain data record with settable properties and no validation; the constructor's only work is
 * giving Warnings an empty list. Because it is a record, equality compares property values, so
 * Warnings and the entity properties compare by reference.
 */
using System.Collections.Generic;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SquareWebPayments.Models
{
    public record PaymentInfoModel : BaseNopModel
    {
        #region Properties

        public string ApplicationID { get; set; }

        public string LocationId { get; set; }

        public bool EnableGooglePay { get; set; }

        public bool EnableApplePay { get; set; }

        public bool EnableAfterpay { get; set; }

        public bool EnableACHBankTransfer { get; set; }

        /// <summary>
        /// ZipCode and ZipPostalCode are separate properties; nothing here copies one into the
        /// other.
        /// </summary>
        public string ZipCode { get; set; }

        public string LastName { get; set; }

        public string FirstName { get; set; }

        public string Email { get; set; }

        public string City { get; set; }

        public string Address1 { get; set; }

        public string Address2 { get; set; }

        public string ZipPostalCode { get; set; }

        public string PhoneNumber { get; set; }

        public string Country { get; set; }

        public string CountryCode { get; set; }

        public string StateProvince { get; set; }

        /// <summary>
        /// These entity properties sit beside the string address fields, and nothing in this record
        /// keeps the two kinds in step.
        /// </summary>
        public Address BillingAddress { get; set; }

        public Country BillingCountry { get; set; }
        public StateProvince BillingStateProvince { get; set; }

        public string CurrencyCode { get; set; }

        public decimal OrderTotal { get; set; }

        public decimal ShippingAmount { get; set; }

        public string ShippingMethod { get; set; }

        public IList<string> Warnings { get; set; }

        public string SquareErrors { get; set; }

        public string SquarePaymentToken { get; set; }

        public string SquareBuyerVerificationToken { get; set; }

        public bool OnePageCheckoutPlugin { get; set; }
        #endregion

        #region Ctor

        public PaymentInfoModel()
        {
            // Without this, Warnings would start null and adding to it would throw; the setter can
            // still replace it with null.
            Warnings = new List<string>();
        }
        #endregion
    }
}
