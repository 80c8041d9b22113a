using MelveVo.Plugin.Payments.SwishPayment.Domain;
using Xunit;

namespace SwishPayment.Tests;

// The store is shared by every job test and some change its settings: they run one at a time.
[CollectionDefinition("Jobs")]
public class JobsCollection : ICollectionFixture<StoreFixture> { }

// The admin, logged in once; the test merchant certificate uploaded and a base configuration saved.
public sealed class StoreFixture : IAsyncLifetime
{
    public const string ConfigureUrl = "/Admin/SwishPaymentSettings/Configure";
    public const string SwishControl = "http://127.0.0.1:5097";

    public StoreClient Admin { get; } = new();

    public async Task InitializeAsync()
    {
        await Admin.GetAsync("/login");
        await Admin.PostAsync("/login");
        await SetUpAsync();
    }

    public async Task SetUpAsync()
    {
        await UploadCertificateAsync("swish");
        await ConfigureAsync();
    }

    public async Task<string> UploadCertificateAsync(string password)
    {
        using var swish = new HttpClient();
        var certificate = new ByteArrayContent(await swish.GetByteArrayAsync(SwishControl + "/merchant-certificate"));
        await Admin.GetAsync(ConfigureUrl);
        return await Admin.PostMultipartAsync(ConfigureUrl, new MultipartFormDataContent
        {
            { new StringContent("uploadcertificate"), "uploadcertificate" },
            { certificate, "uploadCertificateFile", "merchant.p12" },
            { new StringContent(password), "uploadPassword" }
        });
    }

    // saves the settings a job needs (sandbox, payee 1234679304, callbacks to https://localhost)
    public async Task<string> ConfigureAsync(CreateOrderMode mode = CreateOrderMode.BeforePayment, string message = "", string fee = "0",
        string callbackBaseUrl = "https://localhost", string payeeAlias = "1234679304", bool debug = false)
    {
        await Admin.GetAsync(ConfigureUrl);
        return await Admin.PostAsync(ConfigureUrl, ("save", "save"), ("UseSandbox", "true"), ("PayeeAlias", payeeAlias),
            ("CallbackBaseUrl", callbackBaseUrl), ("CreateOrderModeId", ((int)mode).ToString()), ("ShowPhoneNumberField", "true"),
            ("Message", message), ("AdditionalFee", fee), ("showDebugInfo", debug ? "true" : "false"), ("Locales[0].LanguageId", "1"));
    }

    public Task DisposeAsync()
    {
        Admin.Dispose();
        return Task.CompletedTask;
    }
}
