/*
 * Two string extensions for views. One wraps text in an HtmlString with newlines turned into br
 * tags; the other replaces single quotes with an HTML entity.
 */
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace MelveVo.Plugin.Payments.SwishPayment.Extensions;

public static class StringExtensions
{
    public static IHtmlContent ConvertToHtmlString(this string text)
    {
        // Blank input gives an empty HtmlString, never null.
        if (string.IsNullOrWhiteSpace(text))
            return new HtmlString(string.Empty);

        text = text.Replace("\n", "<br/>");
        return new HtmlString(text);
    }

    public static string FixIllegalJavaScriptChars(this string text)
    {
        // Null or blank input is returned as it came in, so the result can be null.
        if (string.IsNullOrWhiteSpace(text))
            return text;

        text = text.Replace("'", "&#39;");

        return text;
    }
}
