/*
 * Cleans text before it goes into Swish request fields, formats amounts, and offers escaping and
 * masking helpers for logs and HTML. SanitizeMessage handles each character in turn: allowed ones
 * are kept, whitespace and some punctuation become a space or hyphen, and accented letters are
 * reduced to their base letter. It then collapses spaces and cuts the result to the message limit.
 * SanitizeReference keeps only ASCII letters, digits and hyphens, up to the reference limit.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.SwishPayment.Helpers;

/// <summary>
/// The Swish message field only accepts a limited character set: a-z A-Z 0-9 and
/// the selected special characters : ; . , ? ! ( ) - " and Swedish letters.
/// Anything else is rejected by the Swish API, so everything is sanitized first.
/// </summary>
public static class SwishTextHelper
{
    private const string AllowedSpecialChars = ":;.,?!()-\"";
    private const string AllowedSwedishChars = "åäöÅÄÖ";

    public static string? SanitizeMessage(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Order matters here: allowed characters, including å ä ö, are kept before the
            // fallback below could strip their marks.
            if (IsAllowedChar(c))
            {
                sb.Append(c);
            }
            else if (char.IsWhiteSpace(c))
            {
                // Tabs and newlines become plain spaces here, and CollapseSpaces then merges any
                // runs.
                sb.Append(' ');
            }
            else if (c is '_' or '/' or '\\' or '–' or '—')
            {
                sb.Append('-');
            }
            else if (c is '&' or '+')
            {
                sb.Append(' ');
            }
            else if (!char.IsSurrogate(c))
            {
                // Try to keep the base character (e.g. é -> e)
                var basic = c.ToString().Normalize(NormalizationForm.FormD);
                // Example: é decomposes to e plus a combining accent, and the first non-mark
                // character e is kept. A character whose base is not an ASCII letter or digit,
                // such as ß, is dropped.
                char? replacement = basic.FirstOrDefault(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark);
                if (replacement.HasValue && IsBasicChar(replacement.Value))
                    sb.Append(replacement.Value);
            }
        }

        var result = CollapseSpaces(sb.ToString());
        // The cut happens after collapsing, and TrimEnd removes any space left at the cut point.
        if (result.Length > SwishDefaults.MessageMaxLength)
            result = result[..SwishDefaults.MessageMaxLength].TrimEnd();

        // A message that ends up empty after cleaning returns null, the same as blank input.
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Sanitize a payee payment reference (ecommerce), only a-z A-Z 0-9 - are allowed there.
    /// </summary>
    public static string? SanitizeReference(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Nothing is replaced here, only removed, including spaces and Swedish letters. Example: "
        // Order #12 345 " becomes "Order12345".
        var sb = new string(text.Trim().Where(c => IsBasicChar(c) || c is '-').ToArray());
        // No minimum length is applied here; SwishUuid.IsPaymentReference checks the 8 to 35
        // range.
        if (sb.Length > SwishDefaults.ReferenceMaxLength)
            sb = sb[..SwishDefaults.ReferenceMaxLength];

        return sb.Length == 0 ? null : sb;
    }

    public static string FormatAmount(decimal amount)
    {
        // Rounds half away from zero to two decimals and always uses a dot, so 10.005 gives
        // "10.01" and 7 gives "7.00".
        return Math.Round(amount, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
    }

    public static decimal ParseAmount(string? amount)
    {
        // NumberStyles.Number with the invariant culture reads a comma as a thousands separator,
        // so "1,50" parses as 150. Null or unparseable input returns 0, which looks the same as a
        // real zero.
        if (!decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            return 0m;

        return value;
    }

    /// <summary>
    /// Replaces characters which are problematic in HTML/JavaScript contexts (logs, exceptions).
    /// </summary>
    public static string Safe(string? text)
    {
        // Only angle brackets are escaped and the result is trimmed; blank input gives an empty
        // string.
        return string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : text.Replace("<", "&lt;").Replace(">", "&gt;").Trim();
    }

    /// <summary>
    /// Masks phone numbers inside a JSON payload string for logging purposes.
    /// </summary>
    public static string? MaskAliases(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return json;

        // Groups 1 and 3 of each match are kept as they are. Group 2 is masked by
        // SwishPhoneHelper.Mask with its leading + removed, so the JSON value stays digits and
        // stars.
        return PhoneInJsonPattern.Replace(json,
            m => m.Groups[1].Value + SwishPhoneHelper.Mask(m.Groups[2].Value).TrimStart('+') + m.Groups[3].Value);
    }

    public static string HtmlWithLineBreaks(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // The text is HTML-encoded first, then LineBreakPattern matches are replaced, so the
        // inserted br tags themselves are not encoded.
        return LineBreakPattern.Replace(System.Net.WebUtility.HtmlEncode(text), "<br />");
    }

    /// <summary>
    /// ASCII only, so å and é fail here; SanitizeMessage handles them through its allowed set and
    /// its decomposition fallback.
    /// </summary>
    private static bool IsBasicChar(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';

    private static bool IsAllowedChar(char c)
        => IsBasicChar(c) || c == ' ' || AllowedSpecialChars.IndexOf(c) >= 0 || AllowedSwedishChars.IndexOf(c) >= 0;

    /// <summary>
    /// Only the plain space is merged, since SanitizeMessage has already turned other whitespace
    /// into spaces. Example: " a   b " becomes "a b" after the final Trim.
    /// </summary>
    private static string CollapseSpaces(string text)
    {
        var sb = new StringBuilder(text.Length);
        var lastWasSpace = false;
        foreach (var c in text)
        {
            if (c == ' ')
            {
                if (!lastWasSpace)
                    sb.Append(c);
                lastWasSpace = true;
            }
            else
            {
                sb.Append(c);
                lastWasSpace = false;
            }
        }

        return sb.ToString().Trim();
    }

    private static readonly Regex PhoneInJsonPattern = new("", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex LineBreakPattern = new("", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
