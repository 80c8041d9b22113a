using System.Collections.Generic;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SwishPayment.Models;

/// <summary>
/// Represents the payment info model
/// </summary>
public record PaymentInfoModel : BaseNopModel
{
    public PaymentInfoModel()
    {
        Warnings = new List<string>();
    }

    /// <summary>
    /// Gets or sets the create order mode
    /// </summary>
    public CreateOrderMode CreateOrderMode { get; set; }

    /// <summary>
    /// Gets or sets a redirection tip
    /// </summary>
    public string RedirectionTip { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show the phone number field
    /// </summary>
    public bool ShowPhoneNumberField { get; set; }

    /// <summary>
    /// Gets or sets the customer phone number
    /// </summary>
    public string PhoneNumber { get; set; }

    /// <summary>
    /// Gets the name of the phone number field
    /// </summary>
    public string PhoneNumberFieldName => SwishDefaults.PhoneNumberFieldName;

    /// <summary>
    /// Gets or sets the URL of external payment page
    /// </summary>
    public string StartPaymentUrl { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether external checkout plugin is used
    /// </summary>
    public bool ExternalCheckoutPlugin { get; set; }

    /// <summary>
    /// Gets or sets a lifetime in seconds
    /// </summary>
    public int LifetimeSeconds { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether test mode is enabled
    /// </summary>
    public bool TestMode { get; set; }

    /// <summary>
    /// Gets or sets the warnings
    /// </summary>
    public IList<string> Warnings { get; set; }
}
