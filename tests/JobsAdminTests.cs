/*
 * Drives the store's admin pages over HTTP with the fixture's admin client and checks what the
 * Swish plug-in shows and does there. It does this by matching fragments of the returned HTML and
 * the client's final Url after redirects. All tests share one StoreFixture through the "Jobs"
 * collection, and xUnit runs a collection's tests one at a time. A test that changes the plug-in's
 * state therefore saves or sets it up again at its end for the tests that follow.
 */
using Xunit;
using static SwishPayment.Tests.StoreFixture;

namespace SwishPayment.Tests;

// The admin's jobs, through the store's admin pages and the plug-in's configure page.
[Collection("Jobs")]
public class JobsAdminTests(StoreFixture store)
{
    private readonly StoreClient _admin = store.Admin;

    [Fact]
    public async Task Uninstall_then_install()
    {
        await _admin.GetAsync("/admin");
        var page = await _admin.PostAsync("/admin/plugin/uninstall", ("systemName", StoreClient.SystemName));
        Assert.Contains("Not installed", page);
        // Once uninstalled, the plug-in's row offers no configure link.
        Assert.DoesNotContain("class=\"configure\"", page);

        page = await _admin.PostAsync("/admin/plugin/install", ("systemName", StoreClient.SystemName));
        Assert.Contains("<td>Installed</td>", page);
        // After reinstalling, the configure link is read from the plug-in list rather than taken
        // from ConfigureUrl. Its page shows an empty PayeeAlias, so uninstalling dropped the saved
        // settings.
        var configure = await _admin.GetAsync(StoreClient.Find(page, "class=\"configure\" href=\"([^\"]+)"));
        Assert.Contains("name=\"PayeeAlias\" type=\"text\" value=\"\"", configure);
        // Runs the fixture's set-up again because the reinstall left the plug-in unconfigured for
        // the tests after this one.
        await store.SetUpAsync();
    }

    [Fact]
    public async Task Configure_page_shows_settings_certificate_and_trial()
    {
        var page = await _admin.GetAsync(ConfigureUrl);
        // 1234679304 shows up twice: as the saved payee alias here and as the CN of the uploaded
        // certificate two lines down.
        Assert.Contains("value=\"1234679304\"", page);
        Assert.Contains("https://localhost/Plugins/SwishPayment/Callback/", page);
        Assert.Contains("<td>CN=1234679304</td>", page);
        Assert.Contains("<td>Unregistered</td>", page);
        Assert.Matches("Trial period ends</td><td>\\d{4}-\\d\\d-\\d\\d", page);
        Assert.Contains("name=\"uploadcertificate\"", page);
    }

    [Fact]
    public async Task Save_refuses_http_and_non_443_callback_base_and_keeps_markup_out_of_the_message()
    {
        const string refused = "The callback base URL must be an https address on port 443";
        // Both a plain http address and an https address on port 8443 must be refused. For each
        // one, the error text must appear and no saved callback URL cell may be shown.
        foreach (var url in new[] { "http://localhost", "https://localhost:8443" })
        {
            var page = await store.ConfigureAsync(callbackBaseUrl: url);
            Assert.Contains(refused, page);
            Assert.DoesNotContain("<td>https://localhost/Plugins/SwishPayment/Callback/", page);
        }

        // A message holding angle brackets is accepted, but the brackets do not reach the saved
        // value: "Order <{{OrderNumber}}>" comes back as "Order  {{OrderNumber}}", with the
        // placeholder intact.
        Assert.DoesNotContain(refused, await store.ConfigureAsync(message: "Order <{{OrderNumber}}>"));
        var saved = await _admin.GetAsync(ConfigureUrl);
        Assert.Contains("<td>https://localhost/Plugins/SwishPayment/Callback/", saved);
        Assert.Contains("name=\"Message\" type=\"text\" value=\"Order  {{OrderNumber}}\"", saved);
        // Saves again with ConfigureAsync's defaults so the changed message is not left for later
        // tests.
        await store.ConfigureAsync();
    }

    [Fact]
    public async Task Certificate_upload_refuses_a_wrong_password()
    {
        // A wrong password must give the error notice rather than a stored certificate.
        var page = await store.UploadCertificateAsync("wrong");
        Assert.Contains("notification-error\">The certificate file could not be opened", page);

        page = await store.UploadCertificateAsync("swish");
        Assert.Contains("notification-success\">Certificate 1234679304 (valid until", page);
    }

    [Fact]
    public async Task Test_connection_reaches_swish()
    {
        await _admin.GetAsync(ConfigureUrl);
        // The posted field testconnection selects the connection test on the same configure URL
        // that saves settings.
        var page = await _admin.PostAsync(ConfigureUrl, ("testconnection", "testconnection"));
        Assert.Contains("notification-success\">Connected to Swish", page);
    }

    [Fact]
    public async Task Debug_log_downloads_and_clears()
    {
        await store.ConfigureAsync(debug: true);
        // SendAsync returns the raw response so its content type can be checked. The log must hold
        // the entry written by the debug-enabled save above.
        var log = await _admin.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/Admin/SwishPaymentSettings/GetLogFile"));
        Assert.Equal("text/plain", log.Content.Headers.ContentType?.MediaType);
        Assert.Contains("Configure - storeScope", await log.Content.ReadAsStringAsync());

        await _admin.PostAsync("/Admin/SwishPaymentSettings/ClearLogFile");
        // With the log cleared, asking for it no longer gives a file: the client ends up back on
        // the configure page.
        await _admin.GetAsync("/Admin/SwishPaymentSettings/GetLogFile");
        Assert.EndsWith(ConfigureUrl, _admin.Url);
        await store.ConfigureAsync();
    }

    [Fact]
    public async Task Extend_trial_is_refused_by_the_licence_server()
    {
        await _admin.GetAsync(ConfigureUrl);
        var page = await _admin.PostAsync("/Admin/SwishPaymentSettings/ExtendTrial");
        Assert.EndsWith(ConfigureUrl, _admin.Url);
        Assert.Contains("notification-error\">The licence server refused the request (403): licence refused", page);
        // A refused extension leaves the licence state unchanged.
        Assert.Contains("<td>Unregistered</td>", page);
    }

    [Fact]
    public async Task System_warnings_show_the_licence_message()
    {
        var page = await _admin.GetAsync("/admin/warnings");
        // The system warnings name the plug-in by its system name, followed by the trial end date.
        Assert.Matches(StoreClient.SystemName + ".*runs in its trial period until \\d{4}-", page);
    }
}
