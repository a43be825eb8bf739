using MelveVo.Plugin.Payments.BarionPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Payments.BarionPayment;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class NopStartup : Nop.Core.Infrastructure.INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IBarionApiClient, BarionApiClient>();
        services.AddScoped<IBarionTransactionService, BarionTransactionService>();
        services.AddScoped<IBarionPaymentManager, BarionPaymentManager>();

        services.AddScoped<TestDataPlugin>();

        services.AddSingleton<ZENDATRALogger>(new ZENDATRALogger(true));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 10;
}
