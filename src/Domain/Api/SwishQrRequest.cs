using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SwishPayment.Domain.Api;

/// <summary>
/// Body sent to generate a QR code from a payment request token.
/// </summary>
public class SwishQrRequest
{
    [JsonProperty("token")]
    public string? Token { get; set; }

    [JsonProperty("format")]
    public string? Format { get; set; }

    [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)]
    public int? Size { get; set; }

    [JsonProperty("border")]
    public int Border { get; set; }

    [JsonProperty("transparent")]
    public bool Transparent { get; set; }
}
