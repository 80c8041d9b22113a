/*
 * Plays the shopper's side of the Swish plug-in over HTTP and checks the pages, JSON answers and
 * order notes that come back. The fixture's admin client is used for settings, order pages and
 * refunds. The usual path is store.ConfigureAsync to set the plug-in up, PlaceOrderAsync to reach
 * the pay page, then WaitForStatusAsync for a status JSON whose redirectUrl leads on to the order.
 * Text, Find and OrderId pull single values out of JSON and HTML so each step can follow a link
 * found on the previous page. Tests in the "Jobs" collection run one at a time against one store,
 * so a test that changes a setting restores it with ConfigureAsync().
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using Xunit;
using static SwishPayment.Tests.StoreClient;

namespace SwishPayment.Tests;

// The shopper's jobs: checkout, the pay page, Swish's callbacks, and the admin's refunds of what was paid.
[Collection("Jobs")]
public sealed class JobsCheckoutTests(StoreFixture store) : IDisposable
{
    /// <summary>
    /// Marker of a paid order on an order details page, matched on both shopper and admin views.
    /// </summary>
    private const string Paid = "id=\"payment-status\">Paid<";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own shopper client,
    /// and Dispose releases it afterwards.
    /// </summary>
    private readonly StoreClient _shopper = new();

    public void Dispose() => _shopper.Dispose();

    /// <summary>
    /// GetProperty throws when the property is missing, so a status JSON without the expected field
    /// fails the test at once.
    /// </summary>
    private static string Text(JsonElement json, string name) => json.GetProperty(name).GetString();

    [Fact]
    public async Task Payment_method_hidden_until_configured_then_shown_with_its_fee()
    {
        // With an empty payee alias the plug-in is not offered, and the store shows its
        // no-payment-methods notice.
        await store.ConfigureAsync(payeeAlias: "");
        await _shopper.AddToCartAsync();
        Assert.Contains("id=\"no-payment-methods\"", await _shopper.GetAsync("/checkout/paymentmethod"));

        await store.ConfigureAsync(fee: "5");
        var page = await _shopper.GetAsync("/checkout/paymentmethod");
        Assert.Contains($"value=\"{SystemName}\"", page);
        // A fee of "5" is shown in the store's format as "+5,00 kr", with a decimal comma.
        Assert.Contains("class=\"fee\">(+5,00 kr)", page);
        await store.ConfigureAsync();
    }

    [Fact]
    public async Task Checkout_form_prefills_the_phone_and_refuses_an_invalid_number()
    {
        await store.ConfigureAsync();
        // "12345" is too short for a Swedish mobile number, so checkout stays on the payment info
        // step with a warning.
        var page = await _shopper.CheckoutAsync("12345");
        Assert.EndsWith("/checkout/paymentinfo", _shopper.Url);
        Assert.Contains("class=\"warning\">Enter a valid Swedish mobile number", page);
        // The field shows +46 70 123 45 67 (the + HTML-encoded as &#x2B;), not the 12345 that was
        // entered.
        Assert.Contains("name=\"PhoneNumber\" value=\"&#x2B;46 70 123 45 67\"", page);
    }

    [Fact]
    public async Task Pay_with_the_order_placed_first()
    {
        await store.ConfigureAsync();
        var pay = await _shopper.PlaceOrderAsync();
        Assert.Contains("/Plugins/SwishPayment/Pay?", _shopper.Url);
        // 199,00 kr is the order total that the refund test later sees as 199.00.
        Assert.Contains("<strong>199,00 kr</strong>", pay);

        // WaitForStatusAsync returns the status JSON, which gives status PAID and a redirectUrl
        // pointing to the order.
        var status = await _shopper.WaitForStatusAsync(pay);
        Assert.Equal("PAID", Text(status, "status"));
        Assert.Contains(Paid, await _shopper.GetAsync(Text(status, "redirectUrl")));
        Assert.EndsWith($"/orderdetails/{OrderId(pay)}", _shopper.Url);
    }

    [Fact]
    public async Task Pay_with_the_order_created_after_payment()
    {
        // In AfterPayment mode no order exists until Swish confirms, so confirming checkout
        // directly is refused and no order link appears.
        await store.ConfigureAsync(CreateOrderMode.AfterPayment);
        await _shopper.CheckoutAsync();
        Assert.Contains("The Swish payment has not been confirmed.", await _shopper.PostAsync("/checkout/confirm"));
        Assert.DoesNotContain("/orderdetails/", await _shopper.GetAsync("/"));

        var form = await _shopper.GetAsync("/checkout/paymentinfo");
        // The payment is started from the form's data-url with an empty phone number, and the JSON
        // answer points to the pay page.
        var start = await _shopper.PostJsonAsync(Find(form, "data-url=\"([^\"]+)"), ("phoneNumber", ""));
        var pay = await _shopper.GetAsync(Text(start, "redirectUrl"));
        // The pay page has no order link yet because the order is only created once the payment is
        // paid.
        Assert.DoesNotContain("/orderdetails/", pay);

        var status = await _shopper.WaitForStatusAsync(pay);
        // After payment, the redirect lands on a newly created order that is already marked paid.
        Assert.Contains(Paid, await _shopper.GetAsync(Text(status, "redirectUrl")));
        Assert.Contains("/orderdetails/", _shopper.Url);
        await store.ConfigureAsync();
    }

    [Fact]
    public async Task Qr_code_is_a_png_of_the_token()
    {
        await store.ConfigureAsync();
        var pay = await _shopper.PlaceOrderAsync();
        var qr = await _shopper.SendAsync(new HttpRequestMessage(HttpMethod.Get, Find(pay, "<img src=\"([^\"]+)")));
        Assert.Equal("image/png", qr.Content.Headers.ContentType?.MediaType);
        var png = await qr.Content.ReadAsByteArrayAsync();
        // The first four bytes must be the PNG signature 0x89 'P' 'N' 'G'.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]);

        // The decode check runs only when zbarimg is found on PATH; without it the test ends after
        // the PNG check.
        var zbarimg = Environment.GetEnvironmentVariable("PATH")?.Split(':').Select(d => Path.Combine(d, "zbarimg")).FirstOrDefault(File.Exists);
        if (zbarimg == null)
            return;
        var file = Path.GetTempFileName();
        await File.WriteAllBytesAsync(file, png);
        // --raw prints only the decoded text and -q keeps the scan summary out of standard output.
        using var decode = Process.Start(new ProcessStartInfo(zbarimg, ["--raw", "-q", file]) { RedirectStandardOutput = true });
        var text = await decode.StandardOutput.ReadToEndAsync();
        await decode.WaitForExitAsync();
        File.Delete(file);
        Assert.Equal(Find(pay, "swish://paymentrequest\\?token=([0-9a-f]+)"), text.Trim());
    }

    [Fact]
    public async Task Switch_to_a_phone_number()
    {
        await store.ConfigureAsync();
        var pay = await _shopper.PlaceOrderAsync();
        Assert.Contains("swish://", pay);

        // "070-123 45 67" is sent to the UsePhone action, and its JSON answer gives the page to
        // show next.
        var json = await _shopper.PostJsonAsync(Find(pay, "action=\"([^\"]+UsePhone[^\"]+)"), ("phoneNumber", "070-123 45 67"));
        var page = await _shopper.GetAsync(Text(json, "redirectUrl"));
        Assert.Contains("The payment request was sent to +46 70 123 45 67.", WebUtility.HtmlDecode(page));
        Assert.DoesNotContain("swish://", page);
    }

    [Fact]
    public async Task Retry_after_a_request_failed_with_RF07()
    {
        // the plug-in sends the Message setting as Swish's message; the stand-in fails a request whose message is an error code
        await store.ConfigureAsync(message: "RF07");
        var pay = await _shopper.PlaceOrderAsync();
        var failed = await _shopper.WaitForStatusAsync(pay);
        // The failed status carries the code RF07 and the shopper-facing text "The payment was
        // declined."
        Assert.Equal("RF07", Text(failed, "errorCode"));
        Assert.Equal("The payment was declined.", Text(failed, "message"));

        // The message is set back first; otherwise the retried request would carry RF07 and fail
        // again.
        await store.ConfigureAsync();
        // The retry form sits inside the swish-retry element of the original pay page.
        var retried = await _shopper.PostAsync(Find(pay, "id=\"swish-retry\"[^>]*>\\s*<form method=\"post\" action=\"([^\"]+)"));
        Assert.Equal("PAID", Text(await _shopper.WaitForStatusAsync(retried), "status"));
    }

    [Fact]
    public async Task Cancel_leaves_the_order_unpaid_with_a_note_then_retry_from_its_page_pays_it()
    {
        await store.ConfigureAsync();
        var pay = await _shopper.PlaceOrderAsync();
        // The pay page URL is kept so it can be reloaded after cancelling, to check that it now
        // shows the error.
        var payUrl = _shopper.Url;
        var page = await _shopper.PostAsync(Find(pay, "action=\"([^\"]+CancelHandler[^\"]+)"));
        Assert.Contains("<li>The Swish payment was cancelled.</li>", page);
        Assert.Contains("class=\"swish-error\">The Swish payment was cancelled.", await _shopper.GetAsync(payUrl));

        var orderUrl = Find(page, "<a href=\"(/orderdetails/\\d+)\"");
        var order = await store.Admin.GetAsync(orderUrl);
        // The admin sees the order still Pending, with a note that names the customer's cancel and
        // the Swish status CANCELLED.
        Assert.Contains("id=\"payment-status\">Pending<", order);
        Assert.Contains("(cancelled by customer); Swish status CANCELLED.", order);
        // The admin view shows no retry button; per the comment below, only the order's customer
        // is offered one.
        Assert.DoesNotContain("id=\"repost-payment\"", order);

        // "Retry payment" is offered to the order's customer only while the plug-in redirects (order placed before payment)
        await store.ConfigureAsync(CreateOrderMode.AfterPayment);
        Assert.DoesNotContain("id=\"repost-payment\"", await _shopper.GetAsync(orderUrl));
        await store.ConfigureAsync();
        var repaid = await _shopper.PostAsync(Find(await _shopper.GetAsync(orderUrl), "action=\"([^\"]+)\"><button type=\"submit\" id=\"repost-payment\""));
        // The 32-hex v value, which the callback test sends as the payment id, differs after the
        // retry, so the retry makes a new Swish request.
        Assert.NotEqual(Find(pay, "[?;]v=([0-9A-F]{32})"), Find(repaid, "[?;]v=([0-9A-F]{32})"));
        var paid = await _shopper.GetAsync(Text(await _shopper.WaitForStatusAsync(repaid), "redirectUrl"));
        Assert.EndsWith(orderUrl, _shopper.Url);
        Assert.Contains(Paid, paid);
        // After the retry is paid, the retry button is gone from the order page.
        Assert.DoesNotContain("id=\"repost-payment\"", paid);
    }

    [Fact]
    public async Task Return_from_the_app_waits_for_swish_and_opens_the_paid_order()
    {
        await store.ConfigureAsync();
        var pay = await _shopper.PlaceOrderAsync();
        var order = await _shopper.GetAsync(Uri.UnescapeDataString(Find(pay, "callbackurl=([^\"]+)")));
        Assert.EndsWith($"/orderdetails/{OrderId(pay)}", _shopper.Url);
        Assert.Contains(Paid, order);
    }

    [Fact]
    public async Task Callback_with_a_wrong_identifier_changes_nothing_and_swish_callback_settles_the_order()
    {
        await store.ConfigureAsync();
        var pay = await _shopper.PlaceOrderAsync();
        // The v value is the payment id that the forged callback claims is paid.
        var id = Find(pay, "[?;]v=([0-9A-F]{32})");
        var orderUrl = $"/orderdetails/{OrderId(pay)}";
        var forged = new HttpRequestMessage(HttpMethod.Post, "https://localhost/Plugins/SwishPayment/Callback/x")
        {
            Content = new StringContent($"{{\"id\":\"{id}\",\"status\":\"PAID\",\"amount\":199}}", Encoding.UTF8, "application/json"),
            Headers = { { "callbackIdentifier", Guid.NewGuid().ToString("N").ToUpperInvariant() } }
        };
        // The callback endpoint still answers 200 OK. The wrong identifier only shows as a Warning
        // in the admin log naming the payment id, and the order stays Pending.
        Assert.Equal(HttpStatusCode.OK, (await _shopper.SendAsync(forged)).StatusCode);
        Assert.Matches($"Warning</td><td>[^<]*{id}", await store.Admin.GetAsync("/admin/log"));
        Assert.Contains("id=\"payment-status\">Pending<", await store.Admin.GetAsync(orderUrl));

        // no page polls the status: Swish's own callback settles the order
        await store.Admin.WaitForAsync(orderUrl, Paid);
    }

    [Fact]
    public async Task Refund_partial_and_full_with_the_callback_note()
    {
        await store.ConfigureAsync();
        // Each row places a new order. Amount "50" gives a partial refund noted as 50.00; no
        // amount refunds the full 199.00.
        foreach (var (amount, refunded, status) in new[] { ("50", "50.00", "PartiallyRefunded"), (null, "199.00", "Refunded") })
        {
            var id = OrderId(await _shopper.PlaceOrderAsync());
            await store.Admin.WaitForAsync($"/orderdetails/{id}", Paid);
            // "abc" must be refused with a notice before any refund is made.
            Assert.Contains("notification-error\">The refund amount must be a number above zero.<", await store.Admin.PostAsync($"/admin/order/{id}/refund", ("amount", "abc")));
            // Leaving out the amount field, rather than sending an empty one, asks for the full
            // refund.
            var page = await store.Admin.PostAsync($"/admin/order/{id}/refund", amount == null ? [] : [("amount", amount)]);
            Assert.Contains("notification-success\">Refunded<", page);
            Assert.Contains($"id=\"payment-status\">{status}<", page);

            // The note from Swish's refund callback uses a decimal point, unlike the page's comma
            // amounts.
            page = await store.Admin.WaitForAsync($"/orderdetails/{id}", $"status PAID, amount {refunded}.");
            // Exactly one refund note must appear, so the callback is not recorded twice.
            Assert.Single(Regex.Matches(page, "Swish refund [0-9A-F]{32} status PAID"));
        }
    }
}
