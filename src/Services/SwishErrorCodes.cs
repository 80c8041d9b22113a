/*
 * Holds the Swish error code strings the plugin compares and switches on; some names share one
 * value, such as RequestTimeout and RetryableFromTs, or Validation and ValidationError.
 */
namespace MelveVo.Plugin.Payments.SwishPayment.Services;

/// <summary>
/// Swish error codes the plugin branches on
/// </summary>
public static class SwishErrorCodes
{
    public const string Validation = "PA02";
    public const string RetryableFromTs = "TM01";
    public const string PayeePaymentReferenceInvalid = "FF08";

    public const string RequestTimeout = "TM01";
    public const string DailyQuotaExceeded = "AM02";
    public const string AlreadyReversed = "RF08";
    public const string InternalError = "FF10";
    public const string ValidationError = "PA02";
    public const string EndUserError = "RF07";
}
