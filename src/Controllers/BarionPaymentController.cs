/*
 * Runs the customer-facing side of Barion payments on a nopCommerce store: it starts a gateway
 * payment for an existing order or for the current cart, handles the customer's return from the
 * gateway, and receives the gateway's notifications. RedirectHandler and StartPayment both build
 * an absolute return URL keyed by the order GUID and send the browser to the gateway URL that the
 * payment manager creates. ReturnHandler finds the stored transaction for that GUID, fetches live
 * payment data and passes it to the payment manager. It then turns the resulting state into a
 * redirect, a self-refreshing pending page or a message page. Callback passes a normalized payment
 * id to the manager and answers with OK or a retry status code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using MelveVo.Plugin.Payments.BarionPayment.Models;
using MelveVo.Plugin.Payments.BarionPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.BarionPayment.Controllers
{
    /// <summary>
    /// All collaborators arrive through the constructor and are only read afterwards, so each
    /// action works from injected services and the current request.
    /// </summary>
    public class BarionPaymentController : BasePaymentController
    {
        private readonly IBarionPaymentManager _barionPaymentManager;
        private readonly IBarionTransactionService _transactionService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderService _orderService;
        private readonly ILocalizationService _localizationService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly OrderSettings _orderSettings;
        /// <summary>
        /// Copied once from the settings object at construction, so this instance keeps the flag's
        /// value from that moment.
        /// </summary>
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        public BarionPaymentController(
            IBarionPaymentManager barionPaymentManager,
            IBarionTransactionService transactionService,
            IPaymentPluginManager paymentPluginManager,
            IShoppingCartService shoppingCartService,
            IOrderService orderService,
            ILocalizationService localizationService,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            OrderSettings orderSettings,
            BarionPaymentSettings barionPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _barionPaymentManager = barionPaymentManager;
            _transactionService = transactionService;
            _paymentPluginManager = paymentPluginManager;
            _shoppingCartService = shoppingCartService;
            _orderService = orderService;
            _localizationService = localizationService;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _orderSettings = orderSettings;
            _showDebugInfo = barionPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

  #region Utilities

        /// <summary>
        /// Writes only when debug output is enabled and a ZENDATRALogger was injected, and
        /// otherwise returns at once. This lets ReturnHandler and Callback call it without their
        /// own guard.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!_showDebugInfo || _zendatraLogger == null)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        private async Task<bool> IsPluginActiveAsync()
        {
            // True only when the plugin loaded under PluginLog.SystemName is a
            // BarionPaymentProcessor and the manager reports it active. A missing plugin, or one
            // of another type, gives false without IsPluginActive being called.
            return await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) is BarionPaymentProcessor processor
                && _paymentPluginManager.IsPluginActive(processor);
        }

        private async Task<IActionResult> RenderMessageViewAsync(string warning, string returnUrl = null, string returnText = null)
        {
            // Wraps a single warning in a list so both overloads build the same error model.
            return await RenderMessageViewAsync(new List<string> { warning }, returnUrl, returnText);
        }

        private async Task<IActionResult> RenderMessageViewAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
        {
            var model = new ErrorMessageModel
            {
                ReturnUrl = returnUrl,
                ReturnText = returnText
            };
            // A null list counts as empty and blank entries are dropped, so the view can get a
            // model with no warnings at all.
            foreach (var warning in warnings ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(warning))
                    model.Warnings.Add(warning);
            }

            // The view path is resolved at run time from the configured message view location.
            return View(await ResolveViewPathHelper.GetViewPathAsync(BarionDefaults.MessageViewLocation), model);
        }

        /// <summary>
        /// Client script reads redirectUrl from this shape. StartPayment uses it both for the
        /// gateway URL and for sending the client back to the checkout payment route.
        /// </summary>
        private IActionResult SuccessJson(string redirect)
        {
            return Json(new { redirectUrl = redirect });
        }

        /// <summary>
        /// Builds an absolute URL with the current request's protocol, so the gateway can send the
        /// browser back. PendingViewAsync uses the same route and adds an attempt counter.
        /// </summary>
        private string GetReturnUrl(Guid orderGuid)
        {
            return Url.RouteUrl(
                BarionDefaults.ReturnHandlerRoute,
                new
                {
                    orderGuid
                },
                _webHelper.GetCurrentRequestProtocol());
        }

        private string GetRedirectUrl(int orderId)
        {
            // No protocol is passed, so this is a relative link to the order details page.
            return Url.RouteUrl("OrderDetails", new { orderId });
        }

        private async Task<string> PluginErrorAsync(BarionException exc)
        {
            // An unauthorized error gets a fixed text. Any other error fills the PluginError
            // resource with the title and description when a title exists, or else with the
            // exception message.
            return exc.IsUnauthorized
                ? await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Error.Unauthorized")
                : string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Error.PluginError"),
                    !string.IsNullOrWhiteSpace(exc.Title) ? BarionTextHelper.ErrorText(exc.Title, exc.Description) : exc.Message);
        }

        /// <summary>
        /// The refunded flag picks the RefundedByBarion text; false picks ExpiredByBarion.
        /// Non-blank warnings are joined with single spaces into its placeholder.
        /// </summary>
        private async Task<string> RefundedOrderNoteAsync(bool refunded, IEnumerable<string> warnings)
        {
            var warningText = string.Join(
                " ",
                (warnings ?? Enumerable.Empty<string>()).Where(warning => !string.IsNullOrWhiteSpace(warning)));

            // An empty warning text can leave two adjacent spaces around the placeholder, and the
            // Replace collapses each such pair into one.
            return string.Format(
                await _localizationService.GetResourceAsync(refunded
                    ? "MelveVo.BarionPayment.OrderNote.RefundedByBarion"
                    : "MelveVo.BarionPayment.OrderNote.ExpiredByBarion"),
                warningText).Replace("  ", " ");
        }

        private async Task<IActionResult> PendingViewAsync(Guid orderGuid, int attempt, Order order, bool differentCustomer)
        {
            // RefreshUrl points back at the return route with attempt + 1, so each automatic
            // refresh counts up. Finished becomes true once attempt reaches PendingMaxAttempts:
            // with a limit of 5, attempt 4 is not finished but attempt 5 is.
            var viewModel = new PendingModel
            {
                RefreshUrl = Url.RouteUrl(
                    BarionDefaults.ReturnHandlerRoute,
                    new
                    {
                        orderGuid,
                        attempt = attempt + 1
                    },
                    _webHelper.GetCurrentRequestProtocol()),
                RefreshSeconds = BarionDefaults.PendingRefreshSeconds,
                Finished = attempt >= BarionDefaults.PendingMaxAttempts
            };

            // A visitor who is not the transaction's customer gets no back link, so the page does
            // not point at someone else's order.
            if (differentCustomer)
            {
                viewModel.BackUrl = null;
                viewModel.BackText = null;
            }
            else if (order != null)
            {
                viewModel.BackUrl = GetRedirectUrl(order.Id);
                viewModel.BackText = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.BackToOrder");
            }
            else
            {
                // When no order exists for the GUID, the link leads to the homepage instead.
                viewModel.BackUrl = Url.RouteUrl("Homepage");
                viewModel.BackText = await _localizationService.GetResourceAsync("Nopl.OrderDetails.Continue");
            }

            return View(await ResolveViewPathHelper.GetViewPathAsync(BarionDefaults.PendingViewLocation), viewModel);
        }

        private async Task<IActionResult> OrderResultAsync(Order order, bool differentCustomer)
        {
            // A visitor other than the owner sees only a paid message with the custom order
            // number, not a redirect to the order's checkout-completed page.
            if (differentCustomer)
            {
                var text = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Message.OrderPaid");

                return await RenderMessageViewAsync(string.Format(text, order.CustomOrderNumber));
            }

            return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
        }

  #endregion

  #region Methods

        /// <returns>Redirect na Barion gateway.</returns>
        public async Task<IActionResult> RedirectHandler(int orderId)
        {
            // Throws instead of rendering a page, so the exception goes up to the framework's
            // error handling.
            if (!await IsPluginActiveAsync())
                throw new NopException("Barion payment plugin cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = await _orderService.GetOrderByIdAsync(orderId);
            // Missing, deleted and other customers' orders all get the same Challenge result.
            if (order == null || order.Deleted || order.CustomerId != customer.Id)
                return Challenge();

            // The flag is checked here as well as inside LogDebugAsync, so the interpolated string
            // is not built when debugging is off.
            if (_showDebugInfo)
                await LogDebugAsync($"RedirectHandler started | orderId={order.Id}, paymentStatus={order.PaymentStatus}, authTransactionId={order.AuthorizationTransactionId}");
            var tryAgainText = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.TryAgain");
            // Every message page from this action uses the try-again text as its back-link label.
            var backText = tryAgainText;

            // Only a pending, non-cancelled order whose payment method is this plugin may start a
            // payment. Otherwise a locked message shows the order number and the localized payment
            // status.
            if (order.PaymentStatus != PaymentStatus.Pending
                || order.OrderStatus == OrderStatus.Cancelled
                || !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            {
                var statusText = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Message.OrderLocked");
                var numberText = order.CustomOrderNumber;
                var stateText = await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus);

                return await RenderMessageViewAsync(string.Format(statusText, numberText, stateText),
                    GetRedirectUrl(order.Id),
                    backText);
            }

            try
            {
                // Before a new payment is created, at most three stored transactions for this
                // order are re-checked: those still Created, Pending or Authorized and holding a
                // gateway id. If the customer already started one of them on the gateway, it is
                // processed instead of opening another payment.
                var existingTransactions = (await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
                    .Where(t => (t.Status == BarionTransactionStatus.Created || t.Status == BarionTransactionStatus.Pending || t.Status == BarionTransactionStatus.Authorized)
                        && !string.IsNullOrWhiteSpace(t.PaymentId))
                    .Take(3)
                    .ToList();
                foreach (var transaction in existingTransactions)
                {
                    BarionPaymentData data = null;

                    try
                    {
                        data = await _barionPaymentManager.GetPaymentDataAsync(transaction);
                    }
                    catch (BarionException exc)
                    {
                        if (_showDebugInfo)
                            await LogDebugAsync($"RedirectHandler: get payment data failed | orderId={order.Id}, paymentId={transaction.PaymentId}, error={exc.Message}");

                        // A failed lookup for one transaction skips to the next one and does not
                        // abort the redirect.
                        continue;
                    }

                    // Payments not yet started on the gateway are skipped here and left to payment
                    // creation.
                    if (data == null || !data.IsStarted)
                        continue;

                    var result = await _barionPaymentManager.ProcessPaymentResultAsync(transaction, data, source: string.Empty, quick: false);
                    // If processing produced an order, the customer goes to its details page
                    // instead of the gateway. Otherwise the loop moves on.
                    if (result.Order != null)
                        return RedirectToRoute(BarionDefaults.OrderDetailsRoute, new { orderId = result.Order.Id });
                }

                // The manager returns the payment to use and whether it is the same payment. That
                // flag is only logged here.
                var (created, samePayment) = await _barionPaymentManager.CreatePaymentForOrderAsync(order, customer, GetReturnUrl(order.OrderGuid));
                if (_showDebugInfo)
                    await LogDebugAsync($"RedirectHandler: redirecting to Barion | orderId={order.Id}, paymentId={created.Stamp}, reused={samePayment}, url={created.GatewayUrl}");

                return Redirect(created.GatewayUrl);
            }
            catch (BarionException exc)
            {
                // A gateway error is logged, recorded as an order note, and shown to the customer
                // in its localized form with a link to the order.
                await _logger.ErrorAsync($"RedirectHandler BarionException | orderId={order.Id}, error={exc.Message}, code={exc.ErrorCode}", exc);
                await _barionPaymentManager.SaveOrderNoteAsync(order, $"Barion payment start failed: {exc.Message}", false, false);
                var errorText = await PluginErrorAsync(exc);

                return await RenderMessageViewAsync(errorText,
                    GetRedirectUrl(order.Id),
                    backText);
            }
            catch (NopException exc)
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"RedirectHandler blocked by order state | orderId={order.Id}, reason={exc.Message}");

                // The NopException message is shown to the customer as the reason the payment
                // cannot start.
                return await RenderMessageViewAsync(exc.Message, GetRedirectUrl(order.Id), backText);
            }
            catch (Exception exc)
            {
                // Any other failure is logged and shown through the general error resource, which
                // has the exception message formatted into it.
                await _logger.ErrorAsync($"RedirectHandler failed | orderId={order.Id}, error={exc.Message}", exc);
                var text = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Error.General");

                return await RenderMessageViewAsync(string.Format(text, exc.Message),
                    GetRedirectUrl(order.Id),
                    backText);
            }
        }

        /// <returns>JSON obsahujúci URL redirectu na Barion gateway.</returns>
        [HttpPost]
        public async Task<IActionResult> StartPayment(bool termsAccepted)
        {
            // This POST action answers with JSON, so problems become ErrorJson results instead of
            // exceptions.
            if (!await IsPluginActiveAsync())
                return ErrorJson("Barion payment plugin cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _barionPaymentManager.LoadSettingsAsync(store.Id);
            // A gateway payment starts from the cart here only in AfterPayment mode. Other modes,
            // and an empty cart, get the checkout payment route as their redirect.
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
                return SuccessJson(Url.RouteUrl(BarionDefaults.CheckoutPaymentRoute));

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!cart.Any())
                return SuccessJson(Url.RouteUrl(BarionDefaults.CheckoutPaymentRoute));

            // Terms acceptance is enforced only when the store asks for it on the order confirm
            // page.
            if (_orderSettings.TermsOfServiceOnOrderConfirmPage && !termsAccepted)
            {
                var text = await _localizationService.GetResourceAsync("Account.Fields.AcceptTerms.Required");

                return ErrorJson(text);
            }

            var warnings = await _barionPaymentManager.GetCartWarningsAsync(cart, customer, store, settings);
            // All cart warnings are joined with " | " into one error message. For example, two
            // warnings A and B become "A | B".
            if (warnings.Any())
                return ErrorJson(string.Join(" | ", warnings));

            // Missing credentials are reported only after the cart has passed validation.
            if (!_barionPaymentManager.HasCredentials(settings))
            {
                var text = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Error.NotConfigured");

                return ErrorJson(text);
            }

            try
            {
                // The quote provides the OrderGuid for the return URL, since no order exists yet
                // in this mode. Its Reused flag is only logged.
                var quote = await _barionPaymentManager.BuildCartQuoteAsync(cart, customer, store, settings);
                var created = await _barionPaymentManager.CreatePaymentForCartAsync(quote, cart, customer, store, GetReturnUrl(quote.OrderGuid));
                if (_showDebugInfo)
                    await LogDebugAsync($"StartPayment: redirecting to Barion | customerId={customer.Id}, orderGuid={quote.OrderGuid}, reused={quote.Reused}, paymentId={created.Stamp}, url={created.GatewayUrl}");

                return SuccessJson(created.GatewayUrl);
            }
            catch (BarionException exc)
            {
                await _logger.ErrorAsync($"StartPayment BarionException | customerId={customer.Id}, error={exc.Message}, code={exc.ErrorCode}", exc);
                var errorText = await PluginErrorAsync(exc);

                return ErrorJson(errorText);
            }
            catch (NopException exc)
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"StartPayment blocked by cart state | customerId={customer.Id}, reason={exc.Message}");

                return ErrorJson(exc.Message);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"StartPayment failed | customerId={customer.Id}, error={exc.Message}", exc);
                var text = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Error.General");

                return ErrorJson(string.Format(text, exc.Message));
            }
        }

        /// <summary>
        /// Page where the customer is returned after the Barion gateway.
        /// </summary>
        public async Task<IActionResult> ReturnHandler(Guid orderGuid, int attempt = 0)
        {
            if (!await IsPluginActiveAsync())
                throw new NopException("Barion payment plugin cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var transactions = await _transactionService.GetTransactionsByOrderGuidAsync(orderGuid);
            // The transaction is picked by the query-string payment id when it matches a stored
            // one, ignoring case. Otherwise the first stored transaction for the GUID is used, or
            // null when there are none.
            var paymentId = BarionTextHelper.NormalizeGuid(Request.Query[BarionDefaults.PaymentQueryParameter].ToString());
            var transaction = (paymentId != null
                ? transactions.FirstOrDefault(t => string.Equals(t.PaymentId, paymentId, StringComparison.OrdinalIgnoreCase))
                : null)
                ?? transactions.FirstOrDefault();
            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            // The owner comes from the transaction first, then the order, then the current
            // visitor, and falls back to 0. For example, a transaction for customer 12 seen by
            // visitor 30 gives customerId 12 and otherCustomer true.
            var customerId = transaction?.CustomerId ?? order?.CustomerId ?? customer?.Id ?? 0;

            // A different visitor is not rejected: status pages still render for them, only
            // without back links.
            var otherCustomer = customer == null || customer.Id != customerId;
            // An order whose customer differs from the resolved owner is refused, which covers a
            // transaction and an order that disagree.
            if (order != null && order.CustomerId != customerId)
                return Challenge();

            if (_showDebugInfo)
                await LogDebugAsync($"ReturnHandler started | orderGuid={orderGuid}, attempt={attempt}, queryString={Request.QueryString}, paymentId={transaction?.Stamp}, transactionStatus={transaction?.Status}, differentCustomer={otherCustomer}, orderId={order?.Id}");

            // Without a transaction, an existing order still shows its result. Otherwise a
            // not-found message links to the homepage.
            if (transaction == null)
            {
                if (order != null)
                    return await OrderResultAsync(order, otherCustomer);

                var text = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Message.TransactionNotFound");

                return await RenderMessageViewAsync(text, Url.RouteUrl("Homepage"), await _localizationService.GetResourceAsync("Nopl.OrderDetails.Continue"));
            }

            // True for transactions made in AfterPayment mode. In the NotPaid case these always
            // get the generic message with the order-history link.
            var createOrGetOrder = transaction.Mode == CreateOrderMode.AfterPayment;
            // Other visitors get no back link. The owner is linked to the order when one exists,
            // and to order history otherwise.
            var backUrl = otherCustomer ? null : (order != null ? GetRedirectUrl(order.Id) : Url.RouteUrl("OrderHistory"));
            var backText = order != null
                ? await _localizationService.GetResourceAsync("MelveVo.BarionPayment.BackToOrder")
                : await _localizationService.GetResourceAsync("Nopl.OrderDetails.Continue");

            // A transaction already marked Paid skips the gateway lookup once its order is found.
            // The lookup falls back to the transaction's OrderId when the GUID found no order, and
            // if that also fails, the flow continues to the gateway.
            if (transaction.Status == BarionTransactionStatus.Paid)
            {
                order ??= await _orderService.GetOrderByIdAsync(transaction.OrderId);
                if (order != null)
                    return await OrderResultAsync(order, otherCustomer);
            }

            // A refund with no order shows the refunded text without warnings.
            if (transaction.Status == BarionTransactionStatus.Refunded && order == null)
            {
                var text = await RefundedOrderNoteAsync(refunded: true, null);
                return await RenderMessageViewAsync(text, backUrl, backText);
            }

            // After the maximum number of failed order attempts with no order, the expired text
            // shows with the transaction's note as its detail.
            if (transaction.Status == BarionTransactionStatus.OrderFailed
                && transaction.OrderAttempts >= BarionDefaults.MaxOrderAttempts
                && order == null)
            {
                var text = await RefundedOrderNoteAsync(refunded: false, new[] { transaction.Note });
                return await RenderMessageViewAsync(text, backUrl, backText);
            }

            BarionPaymentData data;
            try
            {
                data = await _barionPaymentManager.GetPaymentDataAsync(transaction);
            }
            catch (BarionException exc)
            {
                // A failed fetch is only debug-logged and treated like an open payment, so the
                // customer sees the pending page.
                await LogDebugAsync($"ReturnHandler: get payment data failed | paymentId={transaction.PaymentId}, error={exc.Message}");
                data = null;
            }

            // An open or unknown payment shows the pending page. Its refresh comes back here with
            // a higher attempt number.
            if (data == null || data.IsOpen)
                return await PendingViewAsync(orderGuid, attempt, order, otherCustomer);

            try
            {
                var result = await _barionPaymentManager.ProcessPaymentResultAsync(transaction, data, source: string.Empty, quick: false);

                switch (result.State)
                {
                    // Paid, Authorized and Pending all show the order when processing produced
                    // one, and otherwise fall back to the pending page.
                    case BarionConfirmState.Paid:
                    case BarionConfirmState.Authorized:
                    case BarionConfirmState.Pending:
                        if (result.Order != null)
                            return await OrderResultAsync(result.Order, otherCustomer);

                        return await PendingViewAsync(orderGuid, attempt, order, otherCustomer);

                    case BarionConfirmState.InProgress:
                        return await PendingViewAsync(orderGuid, attempt, order, otherCustomer);

                    // The refunded flag from processing decides between the refunded and expired
                    // text, with the result's warnings appended.
                    case BarionConfirmState.Failed:
                        var failureText = await RefundedOrderNoteAsync(result.Refunded, result.Warnings);
                        return await RenderMessageViewAsync(failureText, backUrl, backText);

                    case BarionConfirmState.NotPaid:
                        var text = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Message.NoPayment");
                        // An AfterPayment-mode transaction, or a result without an order, links to
                        // order history. Otherwise the link leads back to the order.
                        if (createOrGetOrder || result.Order == null)
                        {
                            var backUrlInner = otherCustomer ? null : Url.RouteUrl("OrderHistory");
                            var backTextInner = await _localizationService.GetResourceAsync("Nopl.OrderDetails.Continue");

                            return await RenderMessageViewAsync(text, backUrlInner, backTextInner);
                        }

                        var orderUrl = otherCustomer ? null : GetRedirectUrl(result.Order.Id);
                        var orderText = await _localizationService.GetResourceAsync("MelveVo.BarionPayment.BackToOrder");

                        return await RenderMessageViewAsync(text, orderUrl, orderText);
                }

                // Reached only for states that no case above handles.
                if (transaction.Status == BarionTransactionStatus.Refunded && result.Order == null)
                {
                    var refundedText = await RefundedOrderNoteAsync(refunded: true, null);
                    return await RenderMessageViewAsync(refundedText, backUrl, backText);
                }

                // The result's warnings are shown when there are any, and otherwise the generic
                // no-payment text.
                IList<string> paymentWarnings = result.Warnings.Any()
                    ? result.Warnings
                    : new List<string> { await _localizationService.GetResourceAsync("MelveVo.BarionPayment.Message.NoPayment") };
                return await RenderMessageViewAsync(paymentWarnings, backUrl, backText);
            }
            catch (NoFoundOrderException exc)
            {
                await LogDebugAsync($"ReturnHandler recovered order mode error | error={exc.Message}");
                return await PendingViewAsync(orderGuid, attempt, order, otherCustomer);
            }
            catch (BarionException exc)
            {
                await _logger.ErrorAsync($"ReturnHandler BarionException | orderGuid={orderGuid}, error={exc.Message}", exc);
                var errorText = await PluginErrorAsync(exc);
                return await RenderMessageViewAsync(errorText, backUrl, backText);
            }
        }

        /// <summary>
        /// Notification endpoint called by the Barion gateway.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> Callback(string paymentId)
        {
            try
            {
                var normalizedPaymentId = BarionTextHelper.NormalizeGuid(paymentId);

                if (_showDebugInfo)
                    await LogDebugAsync($"Callback started | method={Request.Method}, ip={_webHelper.GetCurrentIpAddress()}, queryString={Request.QueryString}, paymentId={normalizedPaymentId}");

                // A payment id that cannot be normalized gets a plain-text response with the
                // default status, not the retry code. It is checked before the plugin state.
                if (normalizedPaymentId == null)
                    return Content("Invalid paymentId", "text/plain", System.Text.Encoding.UTF8);

                // A disabled plugin also gets a plain-text response without the retry code.
                if (!await IsPluginActiveAsync())
                    return Content("Plugin disabled", "text/plain", System.Text.Encoding.UTF8);

                // The normalized id is passed on, and the result's Ok flag alone picks between OK
                // and the retry status code.
                var result = await _barionPaymentManager.ProcessCallbackAsync(normalizedPaymentId);
                await LogDebugAsync($"Callback finished | result={(result.Ok ? "OK" : $"{BarionDefaults.CallbackRetryStatusCode} retry")}, message={result.Message}");

                return result.Ok
                    ? Content("OK", "text/plain", System.Text.Encoding.UTF8)
                    : StatusCode(BarionDefaults.CallbackRetryStatusCode, "Order not available");
            }
            catch (Exception exc)
            {
                // Any exception is logged and answered with the retry status code, the same as a
                // result that is not Ok.
                await _logger.ErrorAsync($"Callback failed | error={exc.Message}", exc, null);
                await LogDebugAsync($"Callback failed | error={exc.Message}");

                return StatusCode(BarionDefaults.CallbackRetryStatusCode, "Order not available");
            }
        }

  #endregion
    }
}
