/*
 * Tests that the plug-in is installed with the host and offered at checkout, and that uninstall
 * and install remove and restore its state. StateAsync gathers that state in one scope: whether
 * the plug-in's tables exist, the loaded settings, one localized resource, and whether the
 * schedule task is enabled at 600 seconds. After uninstall the settings load with zero values and
 * the resource lookup answers its own key, which is how absence shows.
 */
using MelveVo.Plugin.Payments.BarionPayment;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace BarionPayment.Tests;

public class InstallTests
{
    /// <summary>
    /// Tables is true only at or above the asserted count of names containing ZENDATRA. Task is
    /// true only for an existing, enabled task with a 600-second interval, so a missing task gives
    /// false.
    /// </summary>
    private static Task<(bool Tables, BarionPaymentSettings Settings, string Resource, bool Task)> StateAsync(TestHost host) => host.WithAsync(async services =>
    {
        using var database = new SqliteQuery();
        var tables = database.Rows("SELECT name FROM sqlite_master WHERE name LIKE '%ZENDATRA%'");
        var resource = await services.GetRequiredService<ILocalizationService>().GetResourceAsync("MelveVo.BarionPayment.Message.NoPayment");
        var task = await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(BarionDefaults.TaskType);
        return (tables.Count >= 2 + 6 + 3, await services.GetRequiredService<ISettingService>().LoadSettingAsync<BarionPaymentSettings>(),
            resource, task is { Seconds: 600, Enabled: true });
    });

    [Fact]
    public async Task The_host_installs_the_plug_in_lists_it_at_checkout_and_uninstalls_and_installs_it_again()
    {
        await using var host = await TestHost.StartAsync();

        var (tables, settings, resource, task) = await StateAsync(host);
        Assert.True(tables);
        // A fresh install must seed the defaults from BarionDefaults.
        Assert.Equal(BarionDefaults.PaymentWindowDefaultMinutes, settings.PaymentWindowMinutes);
        Assert.Equal(BarionDefaults.ReservationDefaultDays, settings.ReservationPeriodDays);
        Assert.Equal(BarionDefaults.DelayedCaptureDefaultDays, settings.DelayedCapturePeriodDays);
        Assert.Equal(BarionDefaults.FundingSourceAll, settings.FundingSources);
        Assert.Equal("No payment was made.", resource);
        Assert.True(task);

        var shopper = await host.ShopperAsync();
        await shopper.AddToCartAsync(Shop.EBook);
        await shopper.GetAsync("/checkout");
        Assert.Contains("MelveVo.Barion", shopper.Body);
        Assert.Contains("barion-payment-info", shopper.Body);

        var admin = await host.AdminAsync();
        // After uninstall the tables and task must be gone and the resource must fall back to its
        // key.
        await admin.PostAsync("/Admin/Plugins/Uninstall", ("systemName", PluginLog.SystemName));
        (tables, settings, resource, task) = await StateAsync(host);
        Assert.False(tables);
        Assert.Equal(0, settings.PaymentWindowMinutes);
        Assert.Equal("MelveVo.BarionPayment.Message.NoPayment", resource);
        Assert.False(task);

        await admin.PostAsync("/Admin/Plugins/Install", ("systemName", PluginLog.SystemName));
        (tables, settings, resource, task) = await StateAsync(host);
        Assert.True(tables && task);
        Assert.Equal(BarionDefaults.PaymentWindowDefaultMinutes, settings.PaymentWindowMinutes);
        Assert.Equal("No payment was made.", resource);
        // Besides the restored state, the plug-in service must report the plug-in as installed
        // again.
        Assert.True(await host.WithAsync(async services =>
            (await services.GetRequiredService<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName)).Installed));
    }
}
