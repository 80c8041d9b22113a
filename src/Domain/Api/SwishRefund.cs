/*
 * Maps a refund read back from the Swish API. It has the same shape as the payment request
 * response, but carries originalPaymentReference and payerPaymentReference in place of
 * payeePaymentReference.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SwishPayment.Domain.Api;

/// <summary>
/// Refund as returned by the Swish API.
/// </summary>
public class SwishRefund
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("payerPaymentReference")]
    public string? PayerPaymentReference { get; set; }

    [JsonProperty("originalPaymentReference")]
    public string? OriginalPaymentReference { get; set; }

    [JsonProperty("paymentReference")]
    public string? PaymentReference { get; set; }

    [JsonProperty("callbackUrl")]
    public string? CallbackUrl { get; set; }

    [JsonProperty("payerAlias")]
    public string? PayerAlias { get; set; }

    [JsonProperty("payeeAlias")]
    public string? PayeeAlias { get; set; }

    /// <summary>
    /// A decimal here, while SwishCreateRefundRequest sends a string, so a value read back needs
    /// formatting, for example with SwishTextHelper.FormatAmount, before it goes into a request
    /// body.
    /// </summary>
    [JsonProperty("amount")]
    public decimal? Amount { get; set; }

    [JsonProperty("currency")]
    public string? Currency { get; set; }

    [JsonProperty("message")]
    public string? Message { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Nullable, so a refund that has no date yet in the response keeps null instead of
    /// DateTime.MinValue.
    /// </summary>
    [JsonProperty("dateCreated")]
    public DateTime? DateCreated { get; set; }

    [JsonProperty("datePaid")]
    public DateTime? DatePaid { get; set; }

    [JsonProperty("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonProperty("additionalInformation")]
    public string? AdditionalInformation { get; set; }
}
