// Stand-in of the host library (plug-ins, payments, events, tasks): written from the plug-in's calls.
using System.Reflection;
using LinqToDB.Async;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        /// <summary>No configuration page unless the plug-in names one.</summary>
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }

    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Version { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }

        /// <summary>The plug-in object, built with the services of the given (request) provider.</summary>
        public T Instance<T>(IServiceProvider serviceProvider) where T : class, IPlugin
        {
            var plugin = ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, PluginType) as T;
            if (plugin != null)
                plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    /// <summary>The descriptors the host knows (filled at start, e.g. from each plug-in's plugin.json).</summary>
    public class PluginRegistry
    {
        private readonly List<PluginDescriptor> _descriptors = new();

        public IReadOnlyList<PluginDescriptor> Descriptors { get { lock (_descriptors) return _descriptors.ToList(); } }

        public void Add(PluginDescriptor descriptor)
        {
            lock (_descriptors)
            {
                _descriptors.RemoveAll(d => string.Equals(d.SystemName, descriptor.SystemName, StringComparison.OrdinalIgnoreCase));
                _descriptors.Add(descriptor);
            }
        }

        /// <summary>Reads plugin.json (SystemName, FriendlyName, Version); the type is the assembly's IPlugin class.</summary>
        public PluginDescriptor AddFromFile(string pluginJsonPath, Assembly assembly)
        {
            var json = JObject.Parse(File.ReadAllText(pluginJsonPath));
            var descriptor = new PluginDescriptor
            {
                SystemName = (string)json["SystemName"],
                FriendlyName = (string)json["FriendlyName"],
                Version = (string)json["Version"],
                PluginType = EntityMapping.LoadableTypes(assembly).First(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
            };
            Add(descriptor);
            return descriptor;
        }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;
        /// <summary>Runs the plug-in assembly's up-migrations, then its InstallAsync, and marks it installed.</summary>
        Task InstallPluginAsync(PluginDescriptor descriptor);
        /// <summary>Runs the plug-in's UninstallAsync, then its down-migrations, and unmarks it.</summary>
        Task UninstallPluginAsync(PluginDescriptor descriptor);
    }

    /// <summary>Installed system names are kept in the Setting table (key "installedplugins.systemnames", store 0).</summary>
    public class PluginService(PluginRegistry registry, IRepository<Setting> settingRepository, IMigrationManager migrationManager,
        IServiceProvider serviceProvider) : IPluginService
    {
        private const string InstalledKey = "installedplugins.systemnames";

        private Task<Setting> InstalledSettingAsync() => settingRepository.Table.FirstOrDefaultAsync(s => s.Name == InstalledKey && s.StoreId == 0);

        private async Task<List<string>> InstalledAsync() =>
            ((await InstalledSettingAsync())?.Value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

        private async Task MarkAsync(string systemName, bool installed)
        {
            var setting = await InstalledSettingAsync();
            var names = await InstalledAsync();
            names.RemoveAll(n => string.Equals(n, systemName, StringComparison.OrdinalIgnoreCase));
            if (installed)
                names.Add(systemName);
            if (setting == null)
                await settingRepository.InsertAsync(new Setting { Name = InstalledKey, Value = string.Join(",", names), StoreId = 0 });
            else
            {
                setting.Value = string.Join(",", names);
                await settingRepository.UpdateAsync(setting);
            }
        }

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin
        {
            var descriptor = registry.Descriptors.FirstOrDefault(d =>
                string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase) && typeof(TPlugin).IsAssignableFrom(d.PluginType));
            if (descriptor != null)
                descriptor.Installed = (await InstalledAsync()).Contains(descriptor.SystemName, StringComparer.OrdinalIgnoreCase);
            return descriptor;
        }

        /// <summary>
        /// This stub runs the migrations and InstallAsync straight away, inside the call. In
        /// nopCommerce, the admin action only marks a plug-in for installation, and the install
        /// runs on the next application start.
        /// </summary>
        public async Task InstallPluginAsync(PluginDescriptor descriptor)
        {
            migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly);
            await descriptor.Instance<IPlugin>(serviceProvider).InstallAsync();
            await MarkAsync(descriptor.SystemName, true);
            descriptor.Installed = true;
        }

        public async Task UninstallPluginAsync(PluginDescriptor descriptor)
        {
            await descriptor.Instance<IPlugin>(serviceProvider).UninstallAsync();
            migrationManager.ApplyDownMigrations(descriptor.PluginType.Assembly);
            await MarkAsync(descriptor.SystemName, false);
            descriptor.Installed = false;
        }
    }
}

namespace Nop.Services.Payments
{
    public enum PaymentMethodType { Redirection = 2 }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<string> GetPaymentMethodDescriptionAsync();
        Type GetPublicViewComponent();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
        public void AddError(string error) => Errors.Add(error);
    }

    public class PostProcessPaymentRequest { public Order Order { get; set; } }
    public class CapturePaymentRequest { public Order Order { get; set; } }
    public class VoidPaymentRequest { public Order Order { get; set; } }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public PaymentStatus NewPaymentStatus { get; set; }
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class CapturePaymentResult : PaymentResult
    {
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class RefundPaymentResult : PaymentResult { }
    public class VoidPaymentResult : PaymentResult { }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        bool IsPluginActive(IPaymentMethod paymentMethod);
        Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0);
    }

    /// <summary>A payment method is active when installed and listed in PaymentSettings.ActivePaymentMethodSystemNames.</summary>
    public class PaymentPluginManager(IPluginService pluginService, ISettingService settingService, IServiceProvider serviceProvider,
        PaymentSettings paymentSettings) : IPaymentPluginManager
    {
        /// <summary>
        /// The customer and storeId arguments are ignored in this stub. In nopCommerce, the plug-in
        /// manager also uses them to leave out plug-ins that are limited to other stores or
        /// customer roles.
        /// </summary>
        public async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPaymentMethod>(systemName);
            return descriptor is { Installed: true } ? descriptor.Instance<IPaymentMethod>(serviceProvider) : null;
        }

        private static bool IsActive(IPaymentMethod paymentMethod, PaymentSettings settings) =>
            paymentMethod?.PluginDescriptor is { Installed: true } descriptor
            && settings.ActivePaymentMethodSystemNames.Contains(descriptor.SystemName, StringComparer.OrdinalIgnoreCase);

        public bool IsPluginActive(IPaymentMethod paymentMethod) => IsActive(paymentMethod, paymentSettings);

        public async Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0) =>
            IsActive(await LoadPluginBySystemNameAsync(systemName, customer, storeId), await settingService.LoadSettingAsync<PaymentSettings>(storeId));
    }

    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }

    public class PaymentService(IPaymentPluginManager paymentPluginManager) : IPaymentService
    {
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            var method = string.IsNullOrEmpty(paymentMethodSystemName) ? null : await paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
            // Negative fees are clamped to zero, as in nopCommerce. This stub skips the rounding
            // that nopCommerce applies when shopping cart settings ask for prices to be rounded
            // during calculation.
            return method == null ? 0m : Math.Max(0m, await method.GetAdditionalHandlingFeeAsync(cart));
        }
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Calls every IConsumer&lt;TEvent&gt; registered in the container; a failing consumer is logged, the others still run.</summary>
    public class EventPublisher(IServiceProvider serviceProvider, ILogger logger) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    // If logger.ErrorAsync itself throws here, the exception escapes and the
                    // remaining consumers are skipped. nopCommerce wraps this logging in its own
                    // try/catch and ignores such failures.
                    await logger.ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}

namespace Nop.Services.ScheduleTasks
{
    using Nop.Core.Domain.ScheduleTasks;

    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task InsertTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        /// <summary>For the host ("run now"): runs the task's type and records its start, end and success.</summary>
        Task ExecuteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService(IRepository<ScheduleTask> repository, IServiceProvider serviceProvider) : IScheduleTaskService
    {
        public async Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
            string.IsNullOrWhiteSpace(type) ? null : await repository.Table.FirstOrDefaultAsync(t => t.Type == type);

        public Task InsertTaskAsync(ScheduleTask task) => repository.InsertAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => repository.DeleteAsync(task);

        public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
            await repository.Table.Where(t => showHidden || t.Enabled).OrderByDescending(t => t.Seconds).ToListAsync();

        public async Task ExecuteTaskAsync(ScheduleTask task)
        {
            var type = System.Type.GetType(task.Type)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(task.Type.Split(',')[0].Trim())).FirstOrDefault(t => t != null)
                ?? throw new NopException($"Schedule task type {task.Type} is not found");
            task.LastStartUtc = DateTime.UtcNow;
            await repository.UpdateAsync(task);
            try
            {
                await ((IScheduleTask)ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, type)).ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
            }
            finally
            {
                task.LastEndUtc = DateTime.UtcNow;
                await repository.UpdateAsync(task);
            }
        }
    }
}
