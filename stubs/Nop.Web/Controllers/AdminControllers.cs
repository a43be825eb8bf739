// Host example (stand-in of the host program): the admin pages: dashboard and store scope, plug-ins, orders and their payment actions, system warnings, schedule tasks.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Web.Admin;

public record DashboardModel(IList<Store> Stores, int StoreScope);
public record PluginModel(PluginDescriptor Descriptor, string ConfigurationUrl);

[Route("Admin"), CheckPermission("Admin")]
public class AdminController(HostHelper host, PluginRegistry registry, IPluginService pluginService, IRepository<Store> stores,
    IStoreContext storeContext, IGenericAttributeService attributes, IRepository<Order> orders, IOrderService orderService,
    IPaymentPluginManager paymentPluginManager, INotificationService notifications, IEventPublisher eventPublisher,
    IScheduleTaskService taskService) : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index() =>
        View("~/Views/Admin/Index.cshtml", new DashboardModel(await stores.Table.OrderBy(s => s.Id).ToListAsync(), await storeContext.GetActiveStoreScopeConfigurationAsync()));

    [HttpPost("StoreScope")]
    public async Task<IActionResult> StoreScope(int storeId)
    {
        await attributes.SaveAttributeAsync(await host.CustomerAsync(), NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, storeId);
        return Redirect(Request.Headers.Referer.FirstOrDefault() ?? "/Admin");
    }

    [HttpGet("Plugins")]
    public async Task<IActionResult> Plugins()
    {
        var list = new List<PluginModel>();
        foreach (var known in registry.Descriptors)
        {
            var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(known.SystemName);
            list.Add(new(descriptor, descriptor.Installed ? descriptor.Instance<IPlugin>(HttpContext.RequestServices).GetConfigurationPageUrl() : null));
        }
        return View("~/Views/Admin/Plugins.cshtml", list);
    }

    [HttpPost("Plugins/{operation:regex(^(Install|Uninstall)$)}")]
    public async Task<IActionResult> Plugin(string operation, string systemName)
    {
        if (await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName) is not { } descriptor)
            return NotFound();
        try
        {
            if (operation == "Install" && !descriptor.Installed)
                await pluginService.InstallPluginAsync(descriptor);
            else if (operation == "Uninstall" && descriptor.Installed)
                await pluginService.UninstallPluginAsync(descriptor);
            notifications.SuccessNotification($"{descriptor.FriendlyName}: {(descriptor.Installed ? "installed" : "uninstalled")}.");
        }
        catch (Exception exception)
        {
            notifications.ErrorNotification($"{operation} of {descriptor.FriendlyName} failed: {exception.Message}");
        }
        return RedirectToAction(nameof(Plugins));
    }

    [HttpGet("Orders")]
    public async Task<IActionResult> Orders() =>
        View("~/Views/Orders.cshtml", new OrdersModel(await orders.Table.Where(o => !o.Deleted).OrderByDescending(o => o.Id).ToListAsync(), true));

    [HttpGet("Orders/{id:int}")]
    public async Task<IActionResult> OrderPage(int id) => await orderService.GetOrderByIdAsync(id) is { } order
        ? View("~/Views/Order.cshtml", await host.OrderModelAsync(order, false, await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName)))
        : NotFound();

    /// <summary>Calls the payment method for the action, then applies its result to the order as the host does.</summary>
    [HttpPost("Orders/{id:int}/{operation:regex(^(Capture|Void|Refund|PartialRefund)$)}")]
    public async Task<IActionResult> OrderAction(int id, string operation, decimal amount = 0)
    {
        if (await orderService.GetOrderByIdAsync(id) is not { } order)
            return NotFound();
        var method = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        var authorized = order.PaymentStatus == PaymentStatus.Authorized;
        var refundable = order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
        if (operation == "Refund")
            amount = order.OrderTotal - order.RefundedAmount;
        PaymentResult result = method == null ? null : operation switch
        {
            "Capture" when authorized && method.SupportCapture => await method.CaptureAsync(new CapturePaymentRequest { Order = order }),
            "Void" when authorized && method.SupportVoid => await method.VoidAsync(new VoidPaymentRequest { Order = order }),
            "Refund" when refundable && method.SupportRefund => await method.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount }),
            "PartialRefund" when refundable && method.SupportPartiallyRefund && amount > 0 =>
                await method.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = true }),
            _ => null
        };

        string note;
        if (result == null)
        {
            notifications.ErrorNotification($"{operation} is not possible for this order.");
            return Redirect($"/Admin/Orders/{id}");
        }
        if (!result.Success)
        {
            foreach (var error in result.Errors)
                notifications.ErrorNotification(error);
            note = $"Unable to {operation} the order. Error: {string.Join("; ", result.Errors)}";
        }
        else
        {
            switch (result)
            {
                case CapturePaymentResult capture:
                    order.PaymentStatus = capture.NewPaymentStatus == default ? PaymentStatus.Paid : capture.NewPaymentStatus;
                    order.CaptureTransactionId = capture.CaptureTransactionId;
                    order.CaptureTransactionResult = capture.CaptureTransactionResult;
                    if (order.PaymentStatus == PaymentStatus.Paid && order.OrderStatus == OrderStatus.Pending)
                        order.OrderStatus = OrderStatus.Processing;
                    note = "Order has been captured";
                    break;
                case VoidPaymentResult:
                    order.PaymentStatus = PaymentStatus.Voided;
                    note = "Order has been voided";
                    break;
                default:
                    order.RefundedAmount += amount;
                    order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
                    note = $"Order has been {(operation == "Refund" ? "refunded" : "partially refunded")}. Amount = {amount:0.00}";
                    break;
            }
            await orderService.UpdateOrderAsync(order);
            notifications.SuccessNotification(note);
        }
        await orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });
        return Redirect($"/Admin/Orders/{id}");
    }

    /// <summary>
    /// This stub shows only the warnings that consumers of the event add. nopCommerce's admin first
    /// adds its own checks of the installation and then publishes the same event.
    /// </summary>
    [HttpGet("SystemWarnings")]
    public async Task<IActionResult> SystemWarnings()
    {
        var warnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warnings);
        return View("~/Views/Admin/Warnings.cshtml", warnings.SystemWarnings);
    }

    [HttpGet("ScheduleTasks")]
    public async Task<IActionResult> ScheduleTasks() => View("~/Views/Admin/Tasks.cshtml", await taskService.GetAllTasksAsync(true));

    [HttpPost("ScheduleTasks/{id:int}/Run")]
    public async Task<IActionResult> RunTask(int id)
    {
        if ((await taskService.GetAllTasksAsync(true)).FirstOrDefault(t => t.Id == id) is not { } task)
            return NotFound();
        try
        {
            await taskService.ExecuteTaskAsync(task);
            notifications.SuccessNotification($"{task.Name} has run.");
        }
        catch (Exception exception)
        {
            notifications.ErrorNotification($"{task.Name} failed: {exception.Message}");
        }
        return RedirectToAction(nameof(ScheduleTasks));
    }
}
