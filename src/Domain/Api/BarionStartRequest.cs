/*
 * Builds the body sent to open a new payment. BarionStartRequest holds the shop key, payment
 * options, return links and addresses. It also holds one or more BarionPaymentTransaction entries,
 * each listing its BarionItem lines. Newtonsoft.Json writes every property under its JsonProperty
 * name. The constructors create the Transactions and Items lists up front, so callers only add
 * entries. Money and quantity values are written by BarionDecimalConverter, while the periods and
 * the payment window stay strings in whatever format the caller sets.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api
{
    using MelveVo.Plugin.Payments.BarionPayment.Helpers;

    public class BarionStartRequest
    {
        /// <summary>
        /// Because the list starts empty, a request built without transactions serializes
        /// Transactions as an empty array instead of null.
        /// </summary>
        public BarionStartRequest()
        {
            Transactions = new List<BarionPaymentTransaction>();
        }

        [JsonProperty("POSKey")]
        public string POSKey { get; set; }

        [JsonProperty("PaymentType")]
        public string PaymentType { get; set; }

        [JsonProperty("ReservationPeriod")]
        public string ReservationPeriod { get; set; }

        [JsonProperty("DelayedCapturePeriod")]
        public string DelayedCapturePeriod { get; set; }

        [JsonProperty("PaymentWindow")]
        public string PaymentWindow { get; set; }

        /// <summary>
        /// This is a non-nullable bool, so it is always sent and is false when left unset.
        /// </summary>
        [JsonProperty("GuestCheckOut")]
        public bool GuestCheckOut { get; set; }

        /// <summary>
        /// Unlike Transactions, this list is not created by the constructor. It stays null unless
        /// assigned and, under default serializer settings, is written as null.
        /// </summary>
        [JsonProperty("FundingSources")]
        public List<string> FundingSources { get; set; }

        [JsonProperty("PaymentRequestId")]
        public string PaymentRequestId { get; set; }

        [JsonProperty("PayerHint")]
        public string PayerHint { get; set; }

        [JsonProperty("CardHolderNameHint")]
        public string CardHolderNameHint { get; set; }

        [JsonProperty("RedirectUrl")]
        public string RedirectUrl { get; set; }

        [JsonProperty("CallbackUrl")]
        public string CallbackUrl { get; set; }

        [JsonProperty("Transactions")]
        public List<BarionPaymentTransaction> Transactions { get; set; }

        [JsonProperty("OrderNumber")]
        public string OrderNumber { get; set; }

        /// <summary>
        /// Both addresses stay null unless assigned, and are then written as null under default
        /// serializer settings.
        /// </summary>
        [JsonProperty("ShippingAddress")]
        public BarionShippingAddress ShippingAddress { get; set; }

        [JsonProperty("BillingAddress")]
        public BarionBillingAddress BillingAddress { get; set; }

        [JsonProperty("Locale")]
        public string Locale { get; set; }

        [JsonProperty("Currency")]
        public string Currency { get; set; }

        [JsonProperty("PayerPhoneNumber")]
        public string PayerPhoneNumber { get; set; }
    }

    public class BarionPaymentTransaction
    {
        /// <summary>
        /// The Items list starts empty, so a transaction without lines serializes an empty array.
        /// </summary>
        public BarionPaymentTransaction()
        {
            Items = new List<BarionItem>();
        }

        [JsonProperty("POSTransactionId")]
        public string POSTransactionId { get; set; }

        [JsonProperty("Payee")]
        public string Payee { get; set; }

        /// <summary>
        /// Nothing in this class computes Total or checks it against the items. Whatever the caller
        /// sets is sent, and the value is 0 if never set.
        /// </summary>
        [JsonProperty("Total")]
        [JsonConverter(typeof(BarionDecimalConverter))]
        public decimal Total { get; set; }

        [JsonProperty("Comment")]
        public string Comment { get; set; }

        [JsonProperty("Items")]
        public List<BarionItem> Items { get; set; }
    }

    public class BarionItem
    {
        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Description")]
        public string Description { get; set; }

        /// <summary>
        /// Quantity is a decimal, so fractional amounts such as 1.5 can be expressed.
        /// </summary>
        [JsonProperty("Quantity")]
        [JsonConverter(typeof(BarionDecimalConverter))]
        public decimal Quantity { get; set; }

        [JsonProperty("Unit")]
        public string Unit { get; set; }

        [JsonProperty("UnitPrice")]
        [JsonConverter(typeof(BarionDecimalConverter))]
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// ItemTotal is not derived here. With Quantity 2 and UnitPrice 1500, ItemTotal stays 0
        /// unless the caller sets it to 3000.
        /// </summary>
        [JsonProperty("ItemTotal")]
        [JsonConverter(typeof(BarionDecimalConverter))]
        public decimal ItemTotal { get; set; }

        [JsonProperty("SKU")]
        public string SKU { get; set; }
    }

    public class BarionShippingAddress
    {
        [JsonProperty("Country")]
        public string Country { get; set; }

        [JsonProperty("City")]
        public string City { get; set; }

        [JsonProperty("Region")]
        public string Region { get; set; }

        [JsonProperty("Zip")]
        public string Zip { get; set; }

        [JsonProperty("Street")]
        public string Street { get; set; }

        [JsonProperty("Street2")]
        public string Street2 { get; set; }

        /// <summary>
        /// Only the shipping address carries a full name. BarionBillingAddress has no such field.
        /// </summary>
        [JsonProperty("FullName")]
        public string FullName { get; set; }
    }

    public class BarionBillingAddress
    {
        [JsonProperty("Country")]
        public string Country { get; set; }

        [JsonProperty("City")]
        public string City { get; set; }

        [JsonProperty("Region")]
        public string Region { get; set; }

        [JsonProperty("Zip")]
        public string Zip { get; set; }

        [JsonProperty("Street")]
        public string Street { get; set; }

        [JsonProperty("Street2")]
        public string Street2 { get; set; }
    }
}
