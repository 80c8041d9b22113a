using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SwishPayment.Models;

/// <summary>
/// Represents the error message model
/// </summary>
public record ErrorMessageModel : BaseNopModel
{
    public ErrorMessageModel()
    {
        Warnings = new List<string>();
    }

    /// <summary>
    /// Gets or sets the warnings
    /// </summary>
    public IList<string> Warnings { get; set; }

    /// <summary>
    /// Gets or sets the URL of page from which the user was redirected to payment page
    /// </summary>
    public string ReturnUrl { get; set; }

    /// <summary>
    /// Gets or sets the text
    /// </summary>
    public string ReturnText { get; set; }
}
