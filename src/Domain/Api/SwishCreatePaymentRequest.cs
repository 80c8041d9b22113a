using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SwishPayment.Domain.Api;

/// <summary>
/// Body sent to create a payment request.
/// </summary>
public class SwishCreatePaymentRequest
{
    [JsonProperty("payeeAlias")]
    public string? PayeeAlias { get; set; }

    /// <summary>
    /// Payer phone number, left empty for M-commerce.
    /// </summary>
    [JsonProperty("payerAlias", NullValueHandling = NullValueHandling.Ignore)]
    public string? PayerAlias { get; set; }

    /// <summary>
    /// 8-35 characters, a-z A-Z 0-9 and hyphen. Used for order tracking.
    /// </summary>
    [JsonProperty("payeePaymentReference", NullValueHandling = NullValueHandling.Ignore)]
    public string? PayeePaymentReference { get; set; }

    [JsonProperty("amount")]
    public string? Amount { get; set; }

    [JsonProperty("currency")]
    public string? Currency { get; set; }

    [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
    public string? Message { get; set; }

    [JsonProperty("callbackIdentifier", NullValueHandling = NullValueHandling.Ignore)]
    public string? CallbackIdentifier { get; set; }

    [JsonProperty("callbackUrl")]
    public string? CallbackUrl { get; set; }
}
