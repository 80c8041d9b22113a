using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SwishPayment.Domain.Api;

/// <summary>
/// A single JSON Patch (RFC 6902) operation, used to cancel a payment request.
/// </summary>
public class SwishPatchOperation
{
    [JsonProperty("op")]
    public string? Op { get; set; }

    [JsonProperty("path")]
    public string? Path { get; set; }

    [JsonProperty("value")]
    public string? Value { get; set; }

    public static SwishPatchOperation Cancel() => new()
    {
        Op = "replace",
        Path = "/status",
        Value = "cancelled"
    };
}
