// Stand-in for the nopCommerce host (not nopCommerce itself): starts the store, loads the plug-ins from Plugins/ and seeds the data.
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Newtonsoft.Json;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Web.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

// Builds the test store host. It loads each assembly named by a plugin.json under Plugins and
// registers the plug-ins' startups, settings, controllers, event consumers and routes. It seeds a
// language, currency, store, country, product and admin customer. It then installs every loaded
// plug-in on each start, whereas nopCommerce installs a plug-in only when an administrator asks
// for it.
var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var storeUrl = new Uri(configuration["Kestrel:Endpoints:Https:Url"]!);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = SelfSignedCertificate(storeUrl.Host)));

var services = builder.Services;
services.AddNopServices();
services.AddSingleton(configuration.GetSection("ProxySettings").Get<ProxySettings>() ?? new ProxySettings());
services.AddDistributedMemoryCache();
services.AddSession(options => options.Cookie.IsEssential = true);
services.AddAntiforgery();
services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options => options.LoginPath = "/login");
// the plug-in's models are nullable-annotated; like nopCommerce, the host adds no implicit [Required] for them
var mvc = services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true).AddRazorRuntimeCompilation();

// plug-ins: Plugins/<folder>/plugin.json names the assembly, as nopCommerce's plug-in folder does
var plugins = new List<(PluginDescriptor Descriptor, Assembly Assembly)>();
var pluginsFolder = Path.Combine(builder.Environment.ContentRootPath, "Plugins");
foreach (var descriptorFile in Directory.Exists(pluginsFolder) ? Directory.GetFiles(pluginsFolder, "plugin.json", SearchOption.AllDirectories) : [])
{
    var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(descriptorFile));
    var assemblyFile = Path.Combine(Path.GetDirectoryName(descriptorFile)!, descriptor.FileName);
    if (!File.Exists(assemblyFile))
        continue;
    var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(assemblyFile);
    descriptor.PluginType = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
    plugins.Add((descriptor, assembly));
}

var pluginTypes = plugins.SelectMany(p => p.Assembly.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();
T[] Instances<T>() => pluginTypes.Where(typeof(T).IsAssignableFrom).Select(t => (T)Activator.CreateInstance(t)!).ToArray();
var startups = Instances<INopStartup>().OrderBy(s => s.Order).ToList();
// the plug-ins' views are compiled at run time from the paths their code builds (~/ is the content root)
services.Configure<MvcRazorRuntimeCompilationOptions>(options =>
{
    options.AdditionalReferencePaths.Add(typeof(ISettings).Assembly.Location);
    foreach (var (_, assembly) in plugins)
        options.AdditionalReferencePaths.Add(assembly.Location);
});
foreach (var (descriptor, assembly) in plugins)
{
    mvc.AddApplicationPart(assembly);
    services.AddNopSettings(assembly);
    services.AddScoped(descriptor.PluginType);
}
foreach (var startup in startups)
    startup.ConfigureServices(services, configuration);
foreach (var type in pluginTypes)
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);

var app = builder.Build();
EngineContext.Initialize(app.Services);
app.UseSession();
app.UseRouting();
foreach (var startup in startups)
    startup.Configure(app);
foreach (var routeProvider in Instances<IRouteProvider>().OrderByDescending(r => r.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllers();
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");

await SeedAsync(app.Services);
var pluginService = app.Services.GetRequiredService<IPluginService>();
foreach (var (descriptor, _) in plugins)
{
    pluginService.AddPluginDescriptor(descriptor);
    await pluginService.InstallPluginAsync(descriptor.SystemName);
}
app.Run();

static X509Certificate2 SelfSignedCertificate(string host)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
}

async Task SeedAsync(IServiceProvider root)
{
    using var scope = root.CreateScope();
    var provider = scope.ServiceProvider;
    var language = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en" };
    await provider.GetRequiredService<ILanguageService>().InsertLanguageAsync(language);
    await provider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["Admin.Plugins.Saved"] = "The settings have been saved." });
    var sek = new Currency { Name = "Swedish krona", CurrencyCode = "SEK", DisplayLocale = "sv-SE" };
    await provider.GetRequiredService<ICurrencyService>().InsertCurrencyAsync(sek);
    await provider.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = sek.Id, PrimaryExchangeRateCurrencyId = sek.Id });
    await provider.GetRequiredService<IStoreService>().InsertStoreAsync(new Store
    {
        Name = "Swish test store", Url = storeUrl.GetLeftPart(UriPartial.Authority) + "/", SslEnabled = true, Hosts = storeUrl.Host, DefaultLanguageId = language.Id
    });
    await provider.GetRequiredService<ICountryService>().InsertCountryAsync(new Country { Name = "Sweden", TwoLetterIsoCode = "SE", ThreeLetterIsoCode = "SWE" });
    await provider.GetRequiredService<IProductService>().InsertProductAsync(new Product { Name = "Swish test mug", Sku = "MUG-1", Price = 199m });
    var admin = new Customer { Username = "admin", CustomerRoles = [NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.RegisteredRoleName] };
    await provider.GetRequiredService<ICustomerService>().InsertCustomerAsync(admin);
    await StoreControllerBase.EnsureAddressAsync(provider, admin, "admin@example.se");
}
