// Stand-in of the host library (domain): written from the plug-in's calls.
using System.Xml.Linq;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public class CommonSettings : ISettings
    {
        public bool PopupForTermsOfServiceLinks { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        /// <summary>Stand-in's admin flag: CheckPermission lets only such a signed-in customer pass.</summary>
        public bool IsAdmin { get; set; }
        /// <summary>Set on built-in accounts (e.g. "BackgroundTask").</summary>
        public string SystemName { get; set; }
        public int? LanguageId { get; set; }
        public int? CurrencyId { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public bool Active { get; set; } = true;
        public bool Deleted { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public const string CheckoutAttributes = "CheckoutAttributes";
        public const string SelectedPaymentMethodAttribute = "SelectedPaymentMethod";
        public const string SelectedShippingOptionAttribute = "SelectedShippingOption";
        public const string SelectedPickupPointAttribute = "SelectedPickupPoint";
        public const string DiscountCouponCodeAttribute = "DiscountCouponCode";
        public const string GiftCardCouponCodesAttribute = "GiftCardCouponCodes";
        public const string UseRewardPointsDuringCheckoutAttribute = "UseRewardPointsDuringCheckout";
        /// <summary>The admin's chosen store scope (int, 0 = all stores).</summary>
        public const string AdminAreaStoreScopeConfigurationAttribute = "AdminAreaStoreScopeConfiguration";
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public bool IsShipEnabled { get; set; } = true;
        public int OrderMinimumQuantity { get; set; } = 1;
        public int OrderMaximumQuantity { get; set; } = 10000;
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    /// <summary>An applied discount (the stand-in stores none, so the lists stay empty).</summary>
    public class Discount
    {
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }
        /// <summary>Rate against the primary currency (primary: 1).</summary>
        public decimal Rate { get; set; } = 1m;
        public string DisplayLocale { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class Country : BaseEntity
    {
        public string TwoLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public string Abbreviation { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        /// <summary>Base URL, e.g. http://127.0.0.1:5000/</summary>
        public string Url { get; set; }
        public int PrimaryStoreCurrencyId { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    /// <summary>
    /// Information is 2, Warning 3 and Error 4 in this stub, while nopCommerce numbers its levels
    /// Debug 10, Information 20, Warning 30, Error 40 and Fatal 50, so stored LogLevelId values do
    /// not match and Debug and Fatal are absent.
    /// </summary>
    public enum LogLevel { Information = 2, Warning, Error }

    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public LogLevel LogLevel { get => (LogLevel)LogLevelId; set => LogLevelId = (int)value; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        /// <summary>Type name of the IScheduleTask (assembly-qualified or full name).</summary>
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    /// <summary>
    /// IncludingTax is 1 in this stub; nopCommerce gives it 0 and also has ExcludingTax as 10.
    /// </summary>
    public enum TaxDisplayType { IncludingTax = 1 }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// Values run 1 to 6 in this stub; nopCommerce stores Pending 10, Authorized 20, Paid 30,
    /// PartiallyRefunded 35, Refunded 40 and Voided 50, so PaymentStatusId numbers differ.
    /// </summary>
    public enum PaymentStatus { Pending = 1, Authorized, Paid, PartiallyRefunded, Refunded, Voided }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
        public bool SkipPaymentInfoStepForRedirectionPaymentMethods { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    /// <summary>The customer's chosen shipping option (kept as JSON in a generic attribute).</summary>
    public class ShippingOption
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal Rate { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
    }

    /// <summary>The customer's chosen pickup point (kept as JSON in a generic attribute).</summary>
    public class PickupPoint
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProviderSystemName { get; set; }
        public decimal PickupFee { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public bool AllowPickupInStore { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    using Nop.Core.Domain.Payments;

    /// <summary>
    /// Pending is 1, Processing 2 and Cancelled 4 in this stub; nopCommerce uses Pending 10,
    /// Processing 20, Complete 30 and Cancelled 40, and Complete is absent here.
    /// </summary>
    public enum OrderStatus { Pending = 1, Processing, Cancelled = 4 }

    public enum ShoppingCartType { ShoppingCart = 1 }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public bool PickupInStore { get; set; }
        public string ShippingMethod { get; set; }
        public int OrderStatusId { get; set; }
        public int PaymentStatusId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public int CustomerLanguageId { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public int? RedeemedRewardPointsEntryId { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string CustomValuesXml { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        public OrderStatus OrderStatus { get => (OrderStatus)OrderStatusId; set => OrderStatusId = (int)value; }
        public PaymentStatus PaymentStatus { get => (PaymentStatus)PaymentStatusId; set => PaymentStatusId = (int)value; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int ShoppingCartTypeId { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public int Quantity { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }

        public ShoppingCartType ShoppingCartType { get => (ShoppingCartType)ShoppingCartTypeId; set => ShoppingCartTypeId = (int)value; }
    }

    public class GiftCardUsageHistory : BaseEntity
    {
        public int UsedWithOrderId { get; set; }
        public decimal UsedValue { get; set; }
    }

    public class RewardPointsHistory : BaseEntity
    {
        public decimal UsedAmount { get; set; }
    }

    /// <summary>Name/value pairs kept on an order as XML.</summary>
    public class CustomValues : Dictionary<string, object>
    {
        /// <summary>
        /// displayToCustomerOnly is ignored, so every item is loaded; nopCommerce's CustomValues
        /// use it to keep only the values marked for display to the customer.
        /// </summary>
        public void FillByXml(string customValuesXml, bool displayToCustomerOnly = false)
        {
            Clear();
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;
            foreach (var item in XDocument.Parse(customValuesXml).Root?.Elements("item") ?? Enumerable.Empty<XElement>())
                this[(string)item.Element("key")] = (string)item.Element("value");
        }

        public string SerializeToXml()
        {
            if (Count == 0)
                return null;
            return new XElement("DictionarySerializer", this.Select(p =>
                new XElement("item", new XElement("key", p.Key), new XElement("value", Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture))))).ToString();
        }
    }

    public class OrderSettings : ISettings
    {
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; } = true;
    }
}
