/*
 * Interprets Swish payment status strings and maps a status, together with an error code, to a
 * localization resource key. Every check goes through Is, which trims the input, treats null as
 * empty and compares without case, so callers need not normalize first. ResourceKeyForStatus picks
 * a key per status and, for ERROR, hands off to ResourceKeyForError, which builds a code-specific
 * key only for codes in the known set.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

public static class SwishStatus
{
    public const string Created = "CREATED";
    public const string Paid = "PAID";
    public const string Declined = "DECLINED";
    public const string Error = "ERROR";
    public const string Cancelled = "CANCELLED";
    public const string Expired = "EXPIRED";
    public const string Unknown = "UNKNOWN";
    public const string UncertainErrorCode = "DS24";

    private const string ErrorResourcePrefix = "MelveVo.Plugin.Payments.SwishPayment.Error.Code.";

    /// <summary>
    /// The case-insensitive comparer lets ResourceKeyForError match codes in any casing, so "rp01"
    /// is found as well as "RP01".
    /// </summary>
    private static readonly HashSet<string> KnownErrorCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "RF07",
        "ACMT03",
        "ACMT01",
        "ACMT07",
        "RP01",
        "RP02",
        "RP03",
        "RP06",
        "RP09",
        "BE18",
        "AM02",
        "AM03",
        "AM06",
        "FF08",
        "BANKIDCL",
        "DS24"
    };

    /// <summary>
    /// CREATED and anything unrecognized, including EXPIRED and UNKNOWN, count as not final,
    /// because neither IsPaid nor IsFailure accepts them.
    /// </summary>
    public static bool IsFinal(string status) =>
        IsPaid(status) || IsFailure(status);

    public static bool IsPaid(string status) =>
        Is(status, Paid);

    public static bool IsCreated(string status) =>
        Is(status, Created);

    public static bool IsFailure(string status) =>
        Is(status, Declined) || Is(status, Error) || Is(status, Cancelled);

    public static bool IsUncertain(string errorCode) =>
        Is(errorCode, UncertainErrorCode);

    public static bool Is(string status, string expected) =>
        string.Equals((status ?? "").Trim(), expected, StringComparison.OrdinalIgnoreCase);

    public static string Normalize(string status) =>
        (status ?? "").Trim().ToUpperInvariant();

    public static string ResourceKeyForError(string errorCode)
    {
        if (!string.IsNullOrWhiteSpace(errorCode) && KnownErrorCodes.Contains(errorCode.Trim()))
            return ErrorResourcePrefix + errorCode.Trim().ToUpperInvariant();

        return "MelveVo.Plugin.Payments.SwishPayment.Error.Unknown";
    }

    public static string ResourceKeyForStatus(string status, string errorCode)
    {
        if (Is(status, Paid))
            return "MelveVo.Plugin.Payments.SwishPayment.Status.Paid";

        if (Is(status, Declined))
            return "MelveVo.Plugin.Payments.SwishPayment.Status.Declined";

        if (Is(status, Error))
            return ResourceKeyForError(errorCode);

        if (Is(status, Cancelled))
            return "Swish.Payment.Cancel.Cancelled";

        // CREATED, EXPIRED, unrecognized and null statuses all fall through to the pending key.
        return "MelveVo.Plugin.Payments.SwishPayment.Status.Pending";
    }
}
