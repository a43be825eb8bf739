/*
 * Runs as a nopCommerce scheduled task that reconciles Barion payments only when the plugin is
 * installed. Each of its two stages has its own try/catch, so any exception is logged and
 * swallowed rather than passed to the scheduler.
 */
using System;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using MelveVo.Plugin.Payments.BarionPayment.Services;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.BarionPayment
{
    /// <summary>
    /// Periodically reconciles the plugin's transaction mappings against Barion's state.
    /// </summary>
    public class BarionReconciliationTask : IScheduleTask
    {
        private readonly IPluginService _pluginService;
        private readonly IBarionPaymentManager _barionPaymentManager;
        private readonly ILogger _logger;

        public BarionReconciliationTask(IPluginService pluginService, IBarionPaymentManager barionPaymentManager, ILogger logger)
        {
            _pluginService = pluginService;
            _barionPaymentManager = barionPaymentManager;
            _logger = logger;
        }

        /// <summary>
        /// Executes the task
        /// </summary>
        public async Task ExecuteAsync()
        {
            try
            {
                var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
                // The plugin is looked up by PluginLog.SystemName. A missing or uninstalled plugin
                // ends the run without reconciling or logging.
                if (pluginDescriptor == null || !pluginDescriptor.Installed)
                    return;
            }
            catch (Exception ex)
            {
                // A lookup failure also ends the run, so reconciliation never starts unless
                // installation was confirmed.
                await _logger.ErrorAsync("Barion payment reconciliation: ", ex);
                return;
            }

            try
            {
                await _barionPaymentManager.ReconcileAsync();
            }
            catch (Exception ex)
            {
                // Errors from both stages share the same prefix, so only the exception itself
                // tells them apart in the log.
                await _logger.ErrorAsync("Barion payment reconciliation: ", ex);
            }
        }
    }
}
