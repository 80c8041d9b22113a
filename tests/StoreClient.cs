using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace SwishPayment.Tests;

// One visitor of the stand-in store (tests/run.sh starts it): its cookies, the last page's antiforgery token, redirects followed.
public sealed class StoreClient : IDisposable
{
    public const string Store = "http://127.0.0.1:5080";
    public const string SystemName = "MelveVo.Payments.SwishPayment";

    private readonly HttpClient _http = new(new HttpClientHandler
    {
        CookieContainer = new CookieContainer(), AllowAutoRedirect = false, UseProxy = false,
        ServerCertificateCustomValidationCallback = (_, _, _, _) => true
    }) { BaseAddress = new Uri(Store), Timeout = TimeSpan.FromSeconds(60) };

    private string _token;

    // address of the last page reached
    public string Url { get; private set; }

    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
    {
        var response = await _http.SendAsync(request);
        while ((int)response.StatusCode is >= 300 and < 400)
            response = await _http.GetAsync(new Uri(response.RequestMessage.RequestUri, response.Headers.Location));
        Url = response.RequestMessage.RequestUri.ToString();
        return response;
    }

    public async Task<string> ReadAsync(HttpResponseMessage response)
    {
        var html = await response.Content.ReadAsStringAsync();
        if (Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)") is { Success: true } m)
            _token = m.Groups[1].Value;
        return html;
    }

    public async Task<string> GetAsync(string url) => await ReadAsync(await SendAsync(new HttpRequestMessage(HttpMethod.Get, url)));

    // posts a form with the antiforgery token of the last page read
    public async Task<string> PostAsync(string url, params (string Name, string Value)[] fields) =>
        await ReadAsync(await SendAsync(new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(fields.Append(("__RequestVerificationToken", _token))
                .Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))
        }));

    public async Task<string> PostMultipartAsync(string url, MultipartFormDataContent form)
    {
        form.Add(new StringContent(_token), "__RequestVerificationToken");
        return await ReadAsync(await SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = form }));
    }

    public async Task<JsonElement> PostJsonAsync(string url, params (string, string)[] fields) =>
        JsonDocument.Parse(await PostAsync(url, fields)).RootElement;

    public async Task AddToCartAsync() =>
        await PostAsync(Find(await GetAsync("/"), "action=\"(/addproducttocart/\\d+)\""), ("quantity", "1"));

    // a shopper: product in the cart, Swish chosen, the checkout form sent; returns the page reached (confirm, or the form with warnings)
    public async Task<string> CheckoutAsync(string phone = "")
    {
        await AddToCartAsync();
        await GetAsync("/checkout/paymentmethod");
        await PostAsync("/checkout/paymentmethod", ("paymentMethod", SystemName));
        return await PostAsync("/checkout/paymentinfo", ("PhoneNumber", phone));
    }

    // "order before payment": confirm places the order and lands on the pay page
    public async Task<string> PlaceOrderAsync()
    {
        await CheckoutAsync();
        return await PostAsync("/checkout/confirm");
    }

    // polls the pay page's status URL as the page's script does, until a redirect or a message
    public async Task<JsonElement> WaitForStatusAsync(string payPage)
    {
        var url = Find(payPage, "data-status-url=\"([^\"]+)");
        for (var i = 0; i < 30; i++, await Task.Delay(1000))
        {
            var status = JsonDocument.Parse(await (await SendAsync(new HttpRequestMessage(HttpMethod.Get, url))).Content.ReadAsStringAsync()).RootElement;
            if (status.GetProperty("redirectUrl").ValueKind == JsonValueKind.String || status.GetProperty("message").ValueKind == JsonValueKind.String)
                return status;
        }
        throw new TimeoutException("the payment status did not change: " + url);
    }

    // reads a page until it contains the text (the store changes in the background, e.g. on Swish's callbacks)
    public async Task<string> WaitForAsync(string url, string text)
    {
        for (var i = 0; i < 30; i++, await Task.Delay(1000))
            if (await GetAsync(url) is var page && page.Contains(text))
                return page;
        Assert.Fail($"{url} does not show \"{text}\"");
        return null;
    }

    public static string Find(string html, string pattern)
    {
        var match = Regex.Match(html, pattern);
        Assert.True(match.Success, "not found: " + pattern);
        return WebUtility.HtmlDecode(match.Groups[1].Value);
    }

    public static int OrderId(string page) => int.Parse(Find(page, "/orderdetails/(\\d+)"));

    public void Dispose() => _http.Dispose();
}
