using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.SwishPayment.Helpers;

/// <summary>
/// Swish uses 32-character uppercase hexadecimal GUIDs (without dashes) to identify instructions.
/// </summary>
public static class SwishUuid
{
    private static readonly Regex UuidPattern = new(@"^[0-9A-F]{32}$", RegexOptions.Compiled);

    /// <summary>
    /// Payee payment reference requirements: 8-35 characters, a-z A-Z 0-9 and hyphen.
    /// </summary>
    private static readonly Regex PaymentReferencePattern = new(@"^[a-zA-Z0-9\-]{8,35}$", RegexOptions.Compiled);

    public static string NewInstructionUuid()
    {
        return Guid.NewGuid().ToString("N").ToUpperInvariant();
    }

    public static string NewCallbackIdentifier()
    {
        return Guid.NewGuid().ToString("D").ToUpperInvariant();
    }

    public static bool IsValid(string? id)
    {
        return !string.IsNullOrWhiteSpace(id) && UuidPattern.IsMatch(id.Trim());
    }

    public static bool IsPaymentReference(string? reference)
    {
        return !string.IsNullOrWhiteSpace(reference) && PaymentReferencePattern.IsMatch(reference.Trim());
    }
}
