/*
 * Registers the plugin's services with the host's dependency injection at start-up; no middleware
 * is added.
 */
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.SwishPayment.Infrastructure;

/// <summary>
/// Registers the plugin's services at application start.
/// </summary>
public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Singletons live for the whole application, so the certificate provider's caches of
        // certificates and HttpClients are shared across requests. The API client and manager are
        // created once per request scope.
        services.AddSingleton<ISwishCertificateProvider, SwishCertificateProvider>();
        services.AddSingleton<ZENDATRALogger>();
        services.AddScoped<ISwishApiClient, SwishApiClient>();
        services.AddScoped<ISwishPaymentManager, SwishPaymentManager>();
        services.AddScoped<TestDataPlugin>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// nopCommerce runs its startup classes in ascending Order, so this one runs after any with a
    /// lower value.
    /// </summary>
    public int Order => 3000;
}
