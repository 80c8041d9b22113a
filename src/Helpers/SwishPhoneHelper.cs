/*
 * Turns phone numbers typed by users into the digit-only form Swish expects, and formats or masks
 * them for display and logs. Normalize keeps only digits and decides whether an international
 * prefix was given. It then fixes the country code and trunk zero, and checks the result against
 * IsValid's 8 to 15 digit pattern, returning null if the check fails.
 */
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.SwishPayment.Helpers;

/// <summary>
/// Swish uses msisdn-style phone numbers (international format without +, no leading 00, no spaces).
/// </summary>
public static class SwishPhoneHelper
{
    private const string DefaultCountryCode = "46";

    /// <summary>
    /// Maps ISO-2 country codes to dialing codes, with keys compared case-insensitively; unknown or
    /// missing countries fall back to DefaultCountryCode.
    /// </summary>
    private static readonly Dictionary<string, string> CountryCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SE"] = "46",
        ["NO"] = "47",
        ["DK"] = "45",
        ["FI"] = "358"
    };

    private static readonly Regex SwishPattern = new(@"^[0-9]{8,15}$", RegexOptions.Compiled);

    public static string? Normalize(string? input, string? countryIso2)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var value = input.Trim().Replace("+", string.Empty);
        // A + or 00 at the start of the trimmed input counts as an international prefix.
        var hasIntlPrefix = input.Trim().StartsWith("+") || input.Trim().StartsWith("00");

        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return null;

        // Catches a 00 that only appears once non-digits are removed, e.g. "(00)46…"; the 00 is
        // dropped and the number is treated as international.
        if (digits.StartsWith("00"))
        {
            digits = digits[2..];
            hasIntlPrefix = true;
        }

        if (hasIntlPrefix)
        {
            // Known country code with a leading 0 — keep the number, strip the trunk 0.
            foreach (var code in CountryCodes.Values)
            {
                // Example: "+460701234567" gives 460701234567, matches "460" and becomes
                // 46701234567.
                if (digits.StartsWith(code + "0", StringComparison.Ordinal))
                {
                    digits = code + digits[code.Length..].TrimStart('0');
                    break;
                }
            }
        }

        if (!hasIntlPrefix)
        {
            var code = DefaultCountryCode;
            if (!string.IsNullOrWhiteSpace(countryIso2) && CountryCodes.TryGetValue(countryIso2.Trim(), out var mapped))
                code = mapped;

            // Already local format (0…)? Swap the trunk 0 for the country code.
            if (digits.StartsWith("0") || !digits.StartsWith(code) || digits.Length < 10)
            {
                // TrimStart removes every leading zero, not just one.
                digits = code + digits.TrimStart('0');
            }
        }

        if (!IsValid(digits))
            return null;

        return digits;
    }

    public static bool IsValid(string? payerAlias)
    {
        // The whole string must be 8 to 15 ASCII digits with no trimming, so a + or spaces fail.
        return !string.IsNullOrWhiteSpace(payerAlias) && SwishPattern.IsMatch(payerAlias);
    }

    /// <summary>
    /// Human readable representation, e.g. "46701234567" -> "+46 70 123 45 67".
    /// Best effort for Swedish numbers.
    /// </summary>
    public static string Format(string? payerAlias)
    {
        if (string.IsNullOrWhiteSpace(payerAlias))
            return string.Empty;

        // Only 11-digit numbers starting with 46 get Swedish grouping; any other number, including
        // other countries, just gets a + in front.
        if (payerAlias.StartsWith(DefaultCountryCode) && payerAlias.Length == 11)
            return $"+46 {payerAlias[2..4]} {payerAlias[4..7]} {payerAlias[7..9]} {payerAlias[9..11]}";

        return $"+{payerAlias}";
    }

    /// <summary>
    /// Masked representation for logs, e.g. "46701234567" -> "+4670*****67".
    /// </summary>
    public static string Mask(string? payerAlias)
    {
        if (string.IsNullOrWhiteSpace(payerAlias))
            return string.Empty;

        // Six or fewer characters are fully starred, since keeping four leading and two trailing
        // characters would reveal them all.
        if (payerAlias.Length <= 6)
            return "+" + new string('*', payerAlias.Length);

        // Keeps the first four and last two characters, so a 10-character alias shows 4 stars.
        return $"+{payerAlias[..4]}{new string('*', payerAlias.Length - 6)}{payerAlias[^2..]}";
    }
}
