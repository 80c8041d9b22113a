/*
 * Classifies Swish refund status strings through SwishStatus.Is, so case and surrounding
 * whitespace are ignored, and counts both DEBITED and PAID as a successful refund.
 */
namespace MelveVo.Plugin.Payments.SwishPayment.Services;

/// <summary>
/// Normalized Swish refund status values.
/// </summary>
public static class SwishRefundStatus
{
    public const string Created = "CREATED";
    public const string Validated = "VALIDATED";
    public const string Debited = "DEBITED";
    public const string Paid = "PAID";
    public const string Error = "ERROR";

    public static bool IsSuccess(string status) =>
        SwishStatus.Is(status, Paid) || SwishStatus.Is(status, Debited);

    public static bool IsError(string status) =>
        SwishStatus.Is(status, Error);
}
