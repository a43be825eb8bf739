// Stand-in of the host library (orders and cart): written from the plug-in's calls.
using LinqToDB.Async;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace Nop.Services.Orders
{
    public class AppliedGiftCard
    {
        public decimal AmountCanBeUsed { get; set; }
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<Order> GetOrderByOrderNumberAsync(string customOrderNumber);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository) : IOrderService
    {
        public Task<Order> GetOrderByIdAsync(int orderId) => orderRepository.GetByIdAsync(orderId);

        public async Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
            orderGuid == Guid.Empty ? null : await orderRepository.Table.FirstOrDefaultAsync(o => o.OrderGuid == orderGuid);

        public async Task<Order> GetOrderByOrderNumberAsync(string customOrderNumber) =>
            string.IsNullOrEmpty(customOrderNumber) ? null : await orderRepository.Table.FirstOrDefaultAsync(o => o.CustomOrderNumber == customOrderNumber);

        public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            await orderItemRepository.Table.Where(i => i.OrderId == orderId).OrderBy(i => i.Id).ToListAsync();

        public Task UpdateOrderAsync(Order order) => orderRepository.UpdateAsync(order);

        public async Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            // A note with no date gets the current UTC time in this stub; nopCommerce's order
            // service inserts the note as given.
            if (orderNote.CreatedOnUtc == default)
                orderNote.CreatedOnUtc = DateTime.UtcNow;
            await orderNoteRepository.InsertAsync(orderNote);
        }
    }

    public interface IGiftCardService
    {
        Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
    }

    public class GiftCardService(IRepository<GiftCardUsageHistory> repository) : IGiftCardService
    {
        public async Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order) =>
            await repository.Table.Where(h => h.UsedWithOrderId == order.Id).ToListAsync();
    }

    public interface IRewardPointService
    {
        Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId);
    }

    public class RewardPointService(IRepository<RewardPointsHistory> repository) : IRewardPointService
    {
        public Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId) => repository.GetByIdAsync(rewardPointsHistoryEntryId);
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);
        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1,
            bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true, bool getAttributesWarnings = true,
            bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
        Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
    }

    public class ShoppingCartService(IRepository<ShoppingCartItem> cartRepository, IProductService productService,
        IPriceCalculationService priceCalculationService, ShoppingCartSettings shoppingCartSettings) : IShoppingCartService
    {
        public async Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0)
        {
            if (customer == null)
                return new List<ShoppingCartItem>();
            var typeId = (int?)shoppingCartType;
            return await cartRepository.Table
                .Where(i => i.CustomerId == customer.Id && (typeId == null || i.ShoppingCartTypeId == typeId) && (storeId == 0 || i.StoreId == storeId))
                .OrderBy(i => i.Id).ToListAsync();
        }

        public Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes)
        {
            IList<string> warnings = new List<string>();
            if (shoppingCart.Select(i => i.ShoppingCartTypeId).Distinct().Count() > 1)
                warnings.Add("Your cart has shopping cart and wishlist items together.");
            if (shoppingCart.Select(i => i.CustomerId).Distinct().Count() > 1)
                warnings.Add("Your cart has items of several customers.");
            // the stand-in defines no checkout attributes, so there are none to validate
            return Task.FromResult(warnings);
        }

        public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1,
            bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true, bool getAttributesWarnings = true,
            bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true)
        {
            IList<string> warnings = new List<string>();
            if (getStandardWarnings)
            {
                if (product == null)
                    warnings.Add("Product not found.");
                else if (product.Deleted)
                    warnings.Add("Product is deleted.");
                else if (!product.Published)
                    warnings.Add("Product is not published.");
                else if (quantity <= 0)
                    warnings.Add("Quantity should be positive.");
                else if (quantity < product.OrderMinimumQuantity)
                    warnings.Add($"The minimum quantity allowed for purchase is {product.OrderMinimumQuantity}.");
                else if (quantity > product.OrderMaximumQuantity)
                    warnings.Add($"The maximum quantity allowed for purchase is {product.OrderMaximumQuantity}.");
            }
            if (getRentalWarnings && rentalStartDate.HasValue && rentalEndDate.HasValue && rentalStartDate > rentalEndDate)
                warnings.Add("Rental start date should be before the end date.");
            // attributes, gift cards and required products: the stand-in stores none of them
            return Task.FromResult(warnings);
        }

        public async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var item in shoppingCart)
                if ((await productService.GetProductByIdAsync(item.ProductId))?.IsShipEnabled == true)
                    return true;
            return false;
        }

        private async Task<decimal> RoundAsync(decimal value) =>
            shoppingCartSettings.RoundPricesDuringCalculation ? await priceCalculationService.RoundPriceAsync(value) : value;

        public async Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            var product = await productService.GetProductByIdAsync(shoppingCartItem.ProductId)
                ?? throw new NopException($"Product {shoppingCartItem.ProductId} not found");
            // The customer-entered price wins whenever it is above zero, the product's Price is
            // used otherwise, and includeDiscounts is ignored. nopCommerce uses the entered price
            // only for products where the customer enters the price, and otherwise adds attribute
            // adjustments, tier prices and discounts. Example: Price 20 and entered price 0 give a
            // unit price of 20 before rounding.
            var price = shoppingCartItem.CustomerEnteredPrice > 0 ? shoppingCartItem.CustomerEnteredPrice : product.Price;
            return (await RoundAsync(price), 0m, AppliedDiscounts.None());
        }

        public async Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
            ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            var (unitPrice, discount, discounts) = await GetUnitPriceAsync(shoppingCartItem, includeDiscounts);
            return (await RoundAsync(unitPrice * shoppingCartItem.Quantity), discount, discounts, null);
        }
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscountInclTax,
            decimal subTotalWithoutDiscountExclTax, decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart);
        Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart);
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints,
            decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
    }

    /// <summary>Totals from the cart: price × quantity, shipping from the chosen option, the payment method's fee; no tax, discounts, gift cards or points.</summary>
    public class OrderTotalCalculationService(IShoppingCartService shoppingCartService, IGenericAttributeService genericAttributeService,
        ICustomerService customerService, IPaymentService paymentService, ShippingSettings shippingSettings) : IOrderTotalCalculationService
    {
        public async Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscountInclTax,
            decimal subTotalWithoutDiscountExclTax, decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax, SortedDictionary<decimal, decimal> taxRates)>
            GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = 0m;
            foreach (var item in cart)
                subTotal += (await shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
            return (0m, 0m, AppliedDiscounts.None(), subTotal, subTotal, subTotal, subTotal, new SortedDictionary<decimal, decimal>());
        }

        public async Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart)
        {
            if (!cart.Any() || !await shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
                return (0m, 0m, 0m, AppliedDiscounts.None());
            var customer = await customerService.GetCustomerByIdAsync(cart[0].CustomerId);
            var storeId = cart[0].StoreId;
            var option = await genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
            var pickup = await genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId);
            var rate = ShippingRateHelper.RateOf(option, pickup, shippingSettings.AllowPickupInStore);
            return (rate, rate, 0m, AppliedDiscounts.None());
        }

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
            int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null,
            bool usePaymentMethodAdditionalFee = true)
        {
            var none = (default(decimal?), 0m, AppliedDiscounts.None(), new List<AppliedGiftCard>(), 0, 0m);
            if (!cart.Any())
                return none;
            var subTotal = (await GetShoppingCartSubTotalsAsync(cart)).subTotalWithDiscountInclTax;
            var shipping = (await GetShoppingCartShippingTotalsAsync(cart)).shippingTotalInclTax;
            if (shipping == null)
                return none;
            var fee = 0m;
            if (usePaymentMethodAdditionalFee)
            {
                var customer = await customerService.GetCustomerByIdAsync(cart[0].CustomerId);
                var method = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
                if (!string.IsNullOrEmpty(method))
                    fee = await paymentService.GetAdditionalHandlingFeeAsync(cart, method);
            }
            return (Math.Max(0m, subTotal + shipping.Value + fee), 0m, AppliedDiscounts.None(), new List<AppliedGiftCard>(), 0, 0m);
        }
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false);
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        bool CanMarkOrderAsAuthorized(Order order);
        Task MarkAsAuthorizedAsync(Order order);
        bool CanVoidOffline(Order order);
        Task VoidOfflineAsync(Order order);
        bool CanRefundOffline(Order order);
        Task RefundOfflineAsync(Order order);
        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
    }

    public class OrderProcessingService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository,
        IRepository<ShoppingCartItem> cartRepository, IRepository<Address> addressRepository, IOrderService orderService,
        ICustomerService customerService, IProductService productService, IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService totalService, IGenericAttributeService genericAttributeService,
        IPaymentPluginManager paymentPluginManager, IPaymentService paymentService, ICurrencyService currencyService,
        IWorkContext workContext, IWebHelper webHelper, IHttpContextAccessor httpContextAccessor, ILogger logger,
        OrderSettings orderSettings, ShippingSettings shippingSettings) : IOrderProcessingService
    {
        /// <summary>Session key of the checkout's ProcessPaymentRequest (JSON).</summary>
        public const string ProcessPaymentRequestSessionKey = "OrderPaymentInfo";

        private Task AddNoteAsync(Order order, string note) =>
            orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new PlaceOrderResult();
            try
            {
                var request = processPaymentRequest ?? throw new ArgumentNullException(nameof(processPaymentRequest));
                if (request.OrderGuid == Guid.Empty)
                    request.OrderGuid = Guid.NewGuid();
                if (await orderService.GetOrderByGuidAsync(request.OrderGuid) != null)
                {
                    result.AddError($"An order with the GUID {request.OrderGuid} was placed already.");
                    return result;
                }

                var customer = await customerService.GetCustomerByIdAsync(request.CustomerId);
                if (customer == null || customer.Deleted || !customer.Active)
                {
                    result.AddError("Customer is not set.");
                    return result;
                }

                var cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, request.StoreId);
                if (!cart.Any())
                {
                    result.AddError("Cart is empty.");
                    return result;
                }

                foreach (var warning in await shoppingCartService.GetShoppingCartWarningsAsync(cart, "", true))
                    result.AddError(warning);
                foreach (var item in cart)
                {
                    var product = await productService.GetProductByIdAsync(item.ProductId);
                    foreach (var warning in await shoppingCartService.GetShoppingCartItemWarningsAsync(customer, item.ShoppingCartType, product, request.StoreId,
                                 item.AttributesXml, item.CustomerEnteredPrice, item.RentalStartDateUtc, item.RentalEndDateUtc, item.Quantity, false, item.Id))
                        result.AddError(warning);
                }
                if (!await ValidateMinOrderSubtotalAmountAsync(cart))
                    result.AddError($"The minimum order subtotal amount is {orderSettings.MinOrderSubtotalAmount}.");
                if (!await ValidateMinOrderTotalAmountAsync(cart))
                    result.AddError($"The minimum order total amount is {orderSettings.MinOrderTotalAmount}.");

                var billingAddress = await addressRepository.GetByIdAsync(customer.BillingAddressId);
                if (billingAddress == null)
                    result.AddError("Billing address is not provided.");

                var requiresShipping = await shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
                ShippingOption shippingOption = null;
                PickupPoint pickupPoint = null;
                Address shippingAddress = null;
                if (requiresShipping)
                {
                    pickupPoint = shippingSettings.AllowPickupInStore
                        ? await genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, request.StoreId)
                        : null;
                    if (pickupPoint == null)
                    {
                        shippingAddress = await addressRepository.GetByIdAsync(customer.ShippingAddressId);
                        shippingOption = await genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, request.StoreId);
                        if (shippingAddress == null)
                            result.AddError("Shipping address is not provided.");
                        if (shippingOption == null)
                            result.AddError("Shipping method is not selected.");
                    }
                }
                if (!result.Success)
                    return result;

                var subTotals = await totalService.GetShoppingCartSubTotalsAsync(cart);
                var shipping = (await totalService.GetShoppingCartShippingTotalsAsync(cart)).shippingTotalInclTax ?? 0m;
                var fee = await paymentService.GetAdditionalHandlingFeeAsync(cart, request.PaymentMethodSystemName);
                var total = (await totalService.GetShoppingCartTotalAsync(cart, null, false)).shoppingCartTotal;
                if (total == null)
                {
                    result.AddError("Order total couldn't be calculated.");
                    return result;
                }
                request.OrderTotal = total.Value + fee;

                var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(request.PaymentMethodSystemName, customer, request.StoreId);
                if (paymentMethod == null || !paymentPluginManager.IsPluginActive(paymentMethod))
                {
                    result.AddError("Payment method couldn't be loaded.");
                    return result;
                }

                var payment = request.OrderTotal == 0m
                    ? new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid }
                    : await paymentMethod.ProcessPaymentAsync(request);
                if (payment == null || !payment.Success)
                {
                    foreach (var error in payment?.Errors ?? new List<string> { "Payment failed." })
                        result.AddError(error);
                    return result;
                }

                var currency = await workContext.GetWorkingCurrencyAsync();
                var language = await workContext.GetWorkingLanguageAsync();
                // OrderStatus stays Pending even when the payment comes back Paid or Authorized,
                // and PaidDateUtc is not set. After placing an order, nopCommerce checks its
                // status, moving a pending order with a paid or authorized payment to Processing
                // and setting the paid date of a paid one.
                var order = new Order
                {
                    OrderGuid = request.OrderGuid,
                    StoreId = request.StoreId,
                    CustomerId = customer.Id,
                    BillingAddressId = billingAddress.Id,
                    ShippingAddressId = shippingAddress?.Id,
                    PickupInStore = pickupPoint != null,
                    ShippingMethod = pickupPoint?.Name ?? shippingOption?.Name,
                    OrderStatus = OrderStatus.Pending,
                    PaymentStatus = payment.NewPaymentStatus == 0 ? PaymentStatus.Pending : payment.NewPaymentStatus,
                    PaymentMethodSystemName = request.PaymentMethodSystemName,
                    CustomerCurrencyCode = currency?.CurrencyCode,
                    CurrencyRate = currency == null ? 1m : await currencyService.ConvertFromPrimaryStoreCurrencyAsync(1m, currency),
                    CustomerLanguageId = language?.Id ?? 0,
                    OrderSubtotalInclTax = subTotals.subTotalWithoutDiscountInclTax,
                    OrderSubtotalExclTax = subTotals.subTotalWithoutDiscountExclTax,
                    OrderShippingInclTax = shipping,
                    OrderShippingExclTax = shipping,
                    PaymentMethodAdditionalFeeInclTax = fee,
                    PaymentMethodAdditionalFeeExclTax = fee,
                    OrderTotal = request.OrderTotal,
                    AuthorizationTransactionId = payment.AuthorizationTransactionId,
                    AuthorizationTransactionCode = payment.AuthorizationTransactionCode,
                    AuthorizationTransactionResult = payment.AuthorizationTransactionResult,
                    CaptureTransactionId = payment.CaptureTransactionId,
                    CaptureTransactionResult = payment.CaptureTransactionResult,
                    CreatedOnUtc = DateTime.UtcNow
                };
                await orderRepository.InsertAsync(order);
                // The custom order number is always the order Id; nopCommerce builds it from
                // OrderSettings.CustomOrderNumberMask.
                order.CustomOrderNumber = order.Id.ToString();
                await orderRepository.UpdateAsync(order);

                foreach (var item in cart)
                {
                    var (unitPrice, _, _) = await shoppingCartService.GetUnitPriceAsync(item, true);
                    var (subTotal, _, _, _) = await shoppingCartService.GetSubTotalAsync(item, true);
                    await orderItemRepository.InsertAsync(new OrderItem
                    {
                        OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity,
                        UnitPriceInclTax = unitPrice, PriceInclTax = subTotal, PriceExclTax = subTotal
                    });
                }
                await AddNoteAsync(order, "Order placed");
                foreach (var item in cart)
                    await cartRepository.DeleteAsync(item);

                // No stock adjustment, customer notification or order-placed event follows here,
                // unlike in nopCommerce.
                result.PlacedOrder = order;
            }
            catch (Exception exception)
            {
                await logger.ErrorAsync(exception.Message, exception);
                result.AddError(exception.Message);
            }
            return result;
        }

        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false)
        {
            var session = httpContextAccessor.HttpContext?.Session ?? throw new NopException("Session is not available");
            if (processPaymentRequest == null)
            {
                await session.RemoveAsync(ProcessPaymentRequestSessionKey);
                return;
            }
            if (useNewOrderGuid)
                processPaymentRequest.OrderGuid = Guid.NewGuid();
            await session.SetAsync(ProcessPaymentRequestSessionKey, processPaymentRequest);
        }

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) =>
            orderSettings.MinOrderSubtotalAmount <= 0 || !cart.Any()
            || (await totalService.GetShoppingCartSubTotalsAsync(cart)).subTotalWithoutDiscountInclTax >= orderSettings.MinOrderSubtotalAmount;

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            if (orderSettings.MinOrderTotalAmount <= 0 || !cart.Any())
                return true;
            var total = (await totalService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;
            return total == null || total.Value >= orderSettings.MinOrderTotalAmount;
        }

        public bool CanMarkOrderAsPaid(Order order) =>
            order != null && order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");
            // Unlike nopCommerce, this stub sets no PaidDateUtc and publishes no order-paid event
            // or notifications.
            order.PaymentStatus = PaymentStatus.Paid;
            if (order.OrderStatus == OrderStatus.Pending)
                order.OrderStatus = OrderStatus.Processing;
            await orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order has been marked as paid");
        }

        public bool CanMarkOrderAsAuthorized(Order order) =>
            order != null && order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;

        public async Task MarkAsAuthorizedAsync(Order order)
        {
            // The order status is left as it is here, whereas nopCommerce then moves a pending
            // order to Processing.
            order.PaymentStatus = PaymentStatus.Authorized;
            await orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order has been marked as authorized");
        }

        public bool CanVoidOffline(Order order) =>
            order != null && order.OrderTotal != 0 && order.PaymentStatus == PaymentStatus.Authorized;

        public async Task VoidOfflineAsync(Order order)
        {
            if (!CanVoidOffline(order))
                throw new NopException("You can't void this order");
            order.PaymentStatus = PaymentStatus.Voided;
            await orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order has been marked as voided");
        }

        public bool CanRefundOffline(Order order) =>
            order != null && order.OrderTotal != 0 && order.PaymentStatus == PaymentStatus.Paid;

        public async Task RefundOfflineAsync(Order order)
        {
            if (!CanRefundOffline(order))
                throw new NopException("You can't refund this order");
            var amount = order.OrderTotal - order.RefundedAmount;
            order.RefundedAmount += amount;
            order.PaymentStatus = PaymentStatus.Refunded;
            await orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Order has been marked as refunded. Amount = {amount:0.00}");
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund) =>
            order != null && amountToRefund > 0 && order.OrderTotal != 0
            && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded
            && order.RefundedAmount + amountToRefund <= order.OrderTotal;

        public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            if (!CanPartiallyRefundOffline(order, amountToRefund))
                throw new NopException("You can't partially refund (offline) this order");
            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
            await orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Order has been marked as partially refunded. Amount = {amountToRefund:0.00}");
        }
    }
}
