/*
 * Holds an error object returned by Swish and renders it as one readable line.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SwishPayment.Domain.Api;

public class SwishError
{
    [JsonProperty("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonProperty("additionalInformation")]
    public string? AdditionalInformation { get; set; }

    public override string ToString()
    {
        // Example: code E1, message "Bad value", info "x" gives "E1: Bad value (x)". Without a
        // code only the message is used, and the result is null only when all three are empty.
        var message = string.IsNullOrWhiteSpace(ErrorCode) ? ErrorMessage : $"{ErrorCode}: {ErrorMessage}";
        if (!string.IsNullOrWhiteSpace(AdditionalInformation))
            message += $" ({AdditionalInformation})";

        return message?.Trim();
    }
}
