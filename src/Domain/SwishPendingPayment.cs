/*
 * Stores one pending Swish request for an order as JSON, keeping its id, token and callback
 * identifier along with the last status, error code and check time. Expiry and flow type are
 * computed from the stored fields and are never serialized.
 */
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SwishPayment.Domain;

/// <summary>
/// Tracks a Swish payment request that is currently pending for an order.
/// </summary>
public class SwishPendingPayment
{
    [JsonProperty("orderGuid")]
    public Guid OrderGuid { get; set; }

    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("token")]
    public string? Token { get; set; }

    [JsonProperty("callbackIdentifier")]
    public string? CallbackIdentifier { get; set; }

    [JsonProperty("payerAlias")]
    public string? PayerAlias { get; set; }

    [JsonProperty("amount")]
    public string? Amount { get; set; }

    /// <summary>
    /// Must hold a UTC time, because both expiry properties add seconds to it and one compares it
    /// with DateTime.UtcNow.
    /// </summary>
    [JsonProperty("createdOnUtc")]
    public DateTime CreatedOnUtc { get; set; }

    [JsonProperty("mode")]
    public CreateOrderMode Mode { get; set; }

    [JsonProperty("storeId")]
    public int StoreId { get; set; }

    [JsonProperty("customerId")]
    public int CustomerId { get; set; }

    [JsonProperty("customerGuid")]
    public Guid CustomerGuid { get; set; }

    [JsonProperty("lastStatus")]
    public string? LastStatus { get; set; }

    [JsonProperty("lastErrorCode")]
    public string? LastErrorCode { get; set; }

    [JsonProperty("lastCheckedUtc")]
    public DateTime LastCheckedUtc { get; set; }

    /// <summary>
    /// Only a non-blank payer phone number marks the e-commerce flow; without one the request is
    /// treated as the M-commerce kind.
    /// </summary>
    [JsonIgnore]
    public bool IsECommerce => !string.IsNullOrWhiteSpace(PayerAlias);

    /// <summary>
    /// Example: created at 12:00:00 UTC with a lifetime of L seconds, it expires at 12:00:00 plus
    /// L. This is the soft limit, separate from the hard timeout below.
    /// </summary>
    [JsonIgnore]
    public DateTime ExpiresOnUtc => CreatedOnUtc.AddSeconds(SwishDefaults.PaymentRequestLifetimeSeconds);

    /// <summary>
    /// Reads the clock on every access, so two reads can differ. It uses the hard timeout constant,
    /// not the lifetime used by ExpiresOnUtc.
    /// </summary>
    [JsonIgnore]
    public bool IsHardExpired => DateTime.UtcNow > CreatedOnUtc.AddSeconds(SwishDefaults.PaymentRequestHardTimeoutSeconds);
}
