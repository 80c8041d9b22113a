/*
 * Holds the JSON body for creating a Swish refund, serialized by Newtonsoft.Json under the names
 * in each attribute. Amount and currency are plain strings, so callers format them before sending.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SwishPayment.Domain.Api;

/// <summary>
/// Body sent to create a refund.
/// </summary>
public class SwishCreateRefundRequest
{
    [JsonProperty("originalPaymentReference")]
    public string? OriginalPaymentReference { get; set; }

    /// <summary>
    /// This field and the three above are written as null when unset; only the last three fields
    /// use NullValueHandling.Ignore and are left out instead.
    /// </summary>
    [JsonProperty("callbackUrl")]
    public string? CallbackUrl { get; set; }

    [JsonProperty("payerAlias")]
    public string? PayerAlias { get; set; }

    [JsonProperty("amount")]
    public string? Amount { get; set; }

    [JsonProperty("currency")]
    public string? Currency { get; set; }

    [JsonProperty("payerPaymentReference", NullValueHandling = NullValueHandling.Ignore)]
    public string? PayerPaymentReference { get; set; }

    [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
    public string? Message { get; set; }

    [JsonProperty("callbackIdentifier", NullValueHandling = NullValueHandling.Ignore)]
    public string? CallbackIdentifier { get; set; }
}
