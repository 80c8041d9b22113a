using MelveVo.Plugin.Payments.SwishPayment.Domain;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.SwishPayment.Models;

/// <summary>
/// Represents plugin configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
{
    #region Properties

    /// <summary>
    /// Gets or sets the active store scope configuration
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }


    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.UseSandbox")]
    public bool UseSandbox { get; set; }

    public bool UseSandbox_OverrideForStore { get; set; }

    public string ApiMode { get; set; }

    /// <summary>
    ///  Swish Number of the payee
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.PayeeAlias")]
    public string PayeeAlias { get; set; }

    public bool PayeeAlias_OverrideForStore { get; set; }

    /// <summary>
    /// Gets or sets a callback URL
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.CallbackUrl")]
    public string CallbackUrl { get; set; }

    /// <summary>
    /// Gets or sets a callback base URL used to construct callback URL.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.CallbackBaseUrl")]
    public string CallbackBaseUrl { get; set; }

    /// <summary>
    /// Gets or sets a callbackBaseUrl either it is override by store or not
    /// </summary>
    public bool CallbackBaseUrl_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.CertificatePath")]
    public string CertificatePath { get; set; }

    /// <summary>
    /// Gets or sets a certificatePath either it is override by store or not
    /// </summary>
    public bool CertificatePath_OverrideForStore { get; set; }

    /// <summary>
    /// Gets or sets the certificate password
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.CertificatePassword")]
    public string CertificatePassword { get; set; }

    /// <summary>
    /// Gets or sets a certificatePassword either it is override by store or not
    /// </summary>
    public bool CertificatePassword_OverrideForStore { get; set; }

    /// <summary>
    /// Whether the certificate password has been saved. 
    /// </summary>
    public bool HasCertificatePassword { get; set; }

    public CertificateInfo Certificate { get; set; }
    public string CertificateError { get; set; }
    public bool HasCertificate { get; set; }

    /// <summary>
    /// Gets or sets mode for creating orders after Swish redirection
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.CreateOrderMode")]
    public int CreateOrderModeId { get; set; }

    /// <summary>
    /// Gets or sets a createOrderMode either it is override by store or not
    /// </summary>
    public bool CreateOrderModeId_OverrideForStore { get; set; }

    /// <summary>
    /// Gets or sets select items order created options
    /// </summary>
    public SelectList CreateOrderModeValues { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show "skip payment info" page
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.SkipPaymentInfo")]
    public bool SkipPaymentInfo { get; set; }

    /// <summary>
    /// Gets or sets a skipPaymentInfo either it is override by store or not
    /// </summary>
    public bool SkipPaymentInfo_OverrideForStore { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show SWISH phone number field
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.ShowPhoneNumberField")]
    public bool ShowPhoneNumberField { get; set; }

    /// <summary>
    /// Gets or sets a showPhoneNumberField either it is override by store or not
    /// </summary>
    public bool ShowPhoneNumberField_OverrideForStore { get; set; }

    /// <summary>
    /// Gets or sets message that is displayed in checkout-payment-page
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.Message")]
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets a message either it is override by store or not
    /// </summary>
    public bool Message_OverrideForStore { get; set; }

    /// <summary>
    /// Gets or sets information message which is displayed below the payment method button
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.RedirectionTip")]
    public string RedirectionTip { get; set; }

    /// <summary>
    /// Gets or sets a redirectionTip either it is override by store or not
    /// </summary>
    public bool RedirectionTip_OverrideForStore { get; set; }

    /// <summary>
    /// Gets or sets additional fee
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.AdditionalFee")]
    public decimal AdditionalFee { get; set; }

    /// <summary>
    /// Gets or sets a additionalFee either it is override by store or not
    /// </summary>
    public bool AdditionalFee_OverrideForStore { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether additionalFee in percentage
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.AdditionalFeePercentage")]
    public bool AdditionalFeePercentage { get; set; }

    /// <summary>
    /// Gets or sets a additionalFeePercentage either it is override by store or not
    /// </summary>
    public bool AdditionalFeePercentage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the store URL
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// Gets or sets integration client serial number
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.SerialNumber")]
    public string SerialNumber { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// Gets or sets a datetime that trial period ends
    /// </summary>
    public string TrialPeriodEnd { get; set; }

    public IList<ConfigurationLocalizedModel> Locales { get; set; }

    #endregion

    public ConfigurationModel()
    {
        Locales = new List<ConfigurationLocalizedModel>();
        Certificate = new CertificateInfo();
    }

    #region Nested classes

    public class ConfigurationLocalizedModel : ILocalizedLocaleModel
    {
        public int LanguageId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwishPayment.RedirectionTip")]
        public string RedirectionTip { get; set; }
    }

    #endregion

}
