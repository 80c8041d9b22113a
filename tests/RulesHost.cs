/*
 * Builds an in-process ASP.NET Core application with the nopCommerce services and the Swish
 * plug-in's registrations, then hands its provider to the process-wide EngineContext so code that
 * resolves through the engine sees the same container. A test creates a host, calls SeedAsync to
 * insert a language, a currency, a store and a customer and to install the plug-in, may call
 * ConfigureAsync, and then resolves services through Get. When a ScriptedSwishApi is passed to the
 * constructor, it stands in for the Swish API client; it answers from a queue and counts the
 * calls. DisposeAsync shuts the application down and then deletes its temporary content root.
 */
using MelveVo.Plugin.Payments.SwishPayment;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Infrastructure;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Xunit;

namespace SwishPayment.Tests;

// The host's EngineContext is process-wide: the tests that build services run one at a time.
[CollectionDefinition("Rules host")]
public class RulesHostCollection { }

// The plug-in's services joined as the stand-in store joins them (no web server), seeded as the store seeds.
public sealed class RulesHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>
    /// A new temporary directory for each host serves as the content root and holds the certificate
    /// file; DisposeAsync deletes it together with its contents.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("swish-rules").FullName;

    public RulesHost(ISwishApiClient api = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = _root, EnvironmentName = "Production" });
        var services = builder.Services;
        services.AddNopServices();
        services.AddControllersWithViews();
        services.AddNopSettings(typeof(SwishPaymentProcessor).Assembly);
        services.AddScoped<SwishPaymentProcessor>();
        // The plug-in's own startup runs on the same collection after the nopCommerce
        // registrations, so its services are added on top of them.
        new PluginNopStartup().ConfigureServices(services, builder.Configuration);
        // Registered last, so GetRequiredService<ISwishApiClient> returns this instance instead of
        // the plug-in's own client; with null, the plug-in's client stays in place.
        if (api != null)
            services.AddSingleton(api);
        _app = builder.Build();
        // Has to follow Build because it needs the built provider; each new host replaces the
        // engine's provider for the whole process.
        EngineContext.Initialize(_app.Services);
    }

    public string CertificateFile => Path.Combine(_root, "merchant.p12");

    /// <summary>
    /// Each call opens its own scope, so scoped services are new every time: anything a test checks
    /// across two Get calls has to be kept outside the scope, for example in the database or in a
    /// singleton.
    /// </summary>
    public T Get<T>() => _app.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    // primary store currency, and SEK beside it at sekRate when the primary one is another
    public async Task<RulesHost> SeedAsync(string primary = "SEK", decimal? sekRate = null)
    {
        var language = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en" };
        await Get<ILanguageService>().InsertLanguageAsync(language);
        // The currency's Id is filled in by the insert, and CurrencySettings below relies on it.
        var currency = new Currency { Name = primary, CurrencyCode = primary };
        await Get<ICurrencyService>().InsertCurrencyAsync(currency);
        // Only non-primary setups add SEK: SeedAsync("EUR", 11.2m) gives EUR as primary and SEK at
        // rate 11.2, while SeedAsync("EUR") leaves no SEK currency at all.
        if (sekRate is decimal rate)
            await Get<ICurrencyService>().InsertCurrencyAsync(new Currency { Name = "Swedish krona", CurrencyCode = "SEK", Rate = rate });
        // The primary currency serves as both the store currency and the exchange-rate base, so
        // the SEK rate above is measured against it.
        await Get<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id, PrimaryExchangeRateCurrencyId = currency.Id });
        await Get<IStoreService>().InsertStoreAsync(new Store { Name = "Rules store", Url = "https://localhost/", SslEnabled = true, Hosts = "localhost", DefaultLanguageId = language.Id });
        await Get<ICustomerService>().InsertCustomerAsync(new Customer { Username = "shopper" });
        var plugins = Get<IPluginService>();
        // The descriptor has to exist before InstallPluginAsync so that the system name resolves
        // to the processor type.
        plugins.AddPluginDescriptor(new PluginDescriptor { SystemName = PluginLog.SystemName, PluginType = typeof(SwishPaymentProcessor) });
        await plugins.InstallPluginAsync(PluginLog.SystemName);
        return this;
    }

    // payee alias and a certificate file in place, as after the admin's upload
    public async Task ConfigureAsync()
    {
        // The file holds one byte and is not a real certificate; it only puts a file at
        // CertificatePath.
        await File.WriteAllBytesAsync(CertificateFile, [1]);
        var settingService = Get<ISettingService>();
        // Load, change, save: the other settings keep the values they got at install.
        var settings = await settingService.LoadSettingAsync<SwishPaymentSettings>();
        settings.PayeeAlias = "1234679304";
        settings.CertificatePath = CertificateFile;
        await settingService.SaveSettingAsync(settings);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        // The application is disposed first, and then the directory is removed recursively.
        Directory.Delete(_root, true);
    }
}

// Swish answers scripted by a test; counts the calls that reach it.
public sealed class ScriptedSwishApi : ISwishApiClient
{
    /// <summary>
    /// Each entry is called to produce its answer, so an entry that throws makes that API call fail
    /// with its exception; the throw happens before Task.FromResult, so the method throws instead
    /// of returning a faulted task.
    /// </summary>
    public Queue<Func<object>> Answers { get; } = new();
    public int Calls { get; private set; }

    private T Next<T>()
    {
        // The count goes up before the dequeue, so a call that throws, or that finds the queue
        // empty (InvalidOperationException), still counts.
        Calls++;
        // An answer of the wrong type fails here with InvalidCastException.
        return (T)Answers.Dequeue()();
    }

    /// <summary>
    /// The single error always carries the message "Refused", which the expected refund texts end
    /// with, for example "RF08: Refused".
    /// </summary>
    public static SwishException Error(int status, string code, string info = null) =>
        new(status, [new SwishError { ErrorCode = code, ErrorMessage = "Refused", AdditionalInformation = info }]);

    public Task<SwishPaymentRequest> GetPaymentRequestAsync(string id, SwishPaymentSettings settings) => Task.FromResult(Next<SwishPaymentRequest>());

    public Task<string> CreateRefundAsync(string instructionUuid, SwishCreateRefundRequest body, SwishPaymentSettings settings) => Task.FromResult(Next<string>());

    public Task<SwishRefund> GetRefundAsync(string id, SwishPaymentSettings settings) => Task.FromResult(Next<SwishRefund>());

    /// <summary>
    /// The calls the rules tests do not reach throw NotSupportedException.
    /// </summary>
    public Task<(string id, string token)> CreatePaymentRequestAsync(string instructionUuid, SwishCreatePaymentRequest body, SwishPaymentSettings settings) => throw new NotSupportedException();

    public Task<SwishPaymentRequest> CancelPaymentRequestAsync(string id, SwishPaymentSettings settings) => throw new NotSupportedException();

    public Task<byte[]> GetQrCodeAsync(string token, string format, int size, SwishPaymentSettings settings) => throw new NotSupportedException();

    public Task<(bool success, string message)> TestConnectionAsync(SwishPaymentSettings settings) => throw new NotSupportedException();
}
