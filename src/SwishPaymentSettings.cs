using MelveVo.Plugin.Payments.SwishPayment.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.SwishPayment;

/// <summary>
/// Represents settings of the Swish payment plugin
/// </summary>
public class SwishPaymentSettings : ISettings
{
    public bool UseSandbox { get; set; }

    public string PayeeAlias { get; set; } = null!;
    public string? CertificatePath { get; set; }
    public string? CertificatePassword { get; set; }
    public string CallbackBaseUrl { get; set; } = null!;

    /// <summary>
    /// Gets or sets a value do we need to create an order at starting or finalize checkout
    /// </summary>
    public CreateOrderMode CreateOrderMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to skip "Payment Info" checkout step
    /// </summary>
    public bool SkipPaymentInfo { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether need to show Phone number field
    /// </summary>
    public bool ShowPhoneNumberField { get; set; }

    /// <summary>
    /// Gets or sets a message
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Gets or sets a redirection tip
    /// </summary>
    public string? RedirectionTip { get; set; }


    /// <summary>
    /// Gets or sets an additional fee
    /// </summary>
    public decimal AdditionalFee { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the fee is a percentage
    /// </summary>
    public bool AdditionalFeePercentage { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show debug info
    /// </summary>
    public bool showDebugInfo { get; set; }

    public string? SerialNumber { get; set; }
}
