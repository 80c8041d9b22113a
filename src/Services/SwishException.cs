using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

/// <summary>
/// Thrown when the Swish API returns a non-success HTTP status. Preserves the
/// parsed <see cref="SwishError"/> list so callers can branch on error codes.
/// </summary>
public class SwishException : Exception
{
    public SwishException(int status,
        IList<SwishError> errors,
        string rawBody = null)
        : base(FormatMessage(status, errors))
    {
        Status = status;
        Errors = errors ?? new List<SwishError>();
        RawBody = rawBody;
    }

    /// <summary>Build a validation exception (status 422) from an error code and
    /// message without an HTTP round-trip.</summary>
    public SwishException(string errorCode, string message)
        : base(message)
    {
        Status = 422;
        Errors = new List<SwishError>
        {
            new SwishError { ErrorCode = errorCode, ErrorMessage = message }
        };
    }

    /// <summary>Transport-level exception with no HTTP status (status 0).</summary>
    public SwishException(string message)
        : base(message)
    {
        Status = 0;
        Errors = new List<SwishError>();
    }

    /// <summary>Transport-level exception with no HTTP status (status 0),
    /// preserving the inner cause.</summary>
    public SwishException(string message, Exception inner)
        : base(message, inner)
    {
        Status = 0;
        Errors = new List<SwishError>();
    }

    public int Status { get; }
    public IList<SwishError> Errors { get; }
    public string RawBody { get; }

    /// <summary>The first non-empty Swish error code, or null if none was returned.</summary>
    public string FirstErrorCode =>
        Errors.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e?.ErrorCode))?.ErrorCode;

    public bool IsNotFound => Status == 404;
    public bool IsUnauthorized => Status == 401;
    public bool IsForbidden => Status == 403;
    /// <summary>HTTP 422 — semantic validation failure.</summary>
    public bool IsValidation => Status == 422;
    public bool IsRateLimited => Status == 429;
    /// <summary>Status 0 — no HTTP status available.</summary>
    public bool IsTransport => Status == 0;

    /// <summary>True if any error in the response matches the given code (case-insensitive).</summary>
    public bool HasCode(string errorCode) =>
        Errors.Any(e => string.Equals(e?.ErrorCode, errorCode, StringComparison.OrdinalIgnoreCase));

    /// <summary>Plain-English status-code description used as a fallback
    /// when no structured error codes were returned.</summary>
    public static string DescribeStatus(int status) => status switch
    {
        400 => "Swish could not validate the request. Check the data and try again.",
        401 => "Swish authentication failed. Verify the merchant certificate and payee number.",
        403 => "Swish rejected the request. The payee is not permitted to perform this action.",
        404 => "Swish could not find the referenced payment. The reference no longer exists on Swish's side, often after a partial-success state where our local record was persisted but Swish never confirmed. Manual administration may be required.",
        415 => "Swish rejected the payload format (unsupported media type).",
        429 => "Too many requests to Swish. Please wait a moment and try again.",
        500 => "Swish internal server error. Please try again later.",
        504 => "Swish request timed out. Please try again later.",
        _   => $"Swish returned an unexpected error (HTTP {status})."
    };

    private static string FormatMessage(int status, IList<SwishError> errors)
    {
        var lines = (errors ?? new List<SwishError>())
            .Where(e => e != null)
            .Select(e => e.ToString())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToList();

        if (lines.Count == 0)
            return DescribeStatus(status);

        return string.Join(" ", lines);
    }
}
