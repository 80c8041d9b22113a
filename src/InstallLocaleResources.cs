using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.SwishPayment;

/// <summary>
/// The plugin's locale resources (English)
/// </summary>
public static class InstallLocaleResources
{
    private static readonly Dictionary<string, string> Resources = new()
    {
        // configure page
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.UseSandbox"] = "Use sandbox (Swish test environment)",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.PayeeAlias"] = "Swish number (payee alias)",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.CallbackUrl"] = "Callback URL",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.CallbackBaseUrl"] = "Callback base URL (public https address of the store)",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.CertificatePath"] = "Certificate path",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.CertificatePassword"] = "Certificate password",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.CreateOrderMode"] = "Create the order",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.SkipPaymentInfo"] = "Skip the payment info page",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.ShowPhoneNumberField"] = "Show the phone number field",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.Message"] = "Message to the payer",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.RedirectionTip"] = "Redirection tip",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.AdditionalFee"] = "Additional fee",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.AdditionalFeePercentage"] = "Additional fee as a percentage",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.showDebugInfo"] = "Debug log",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.Plugin.Payments.SwishPayment.SerialNumber"] = "Serial number",
        ["Enums.MelveVo.Plugin.Payments.SwishPayment.Domain.CreateOrderMode.BeforePayment"] = "Before payment",
        ["Enums.MelveVo.Plugin.Payments.SwishPayment.Domain.CreateOrderMode.AfterPayment"] = "After payment",
        ["Plugins.Payments.Swish.ApiMode.Sandbox"] = "Sandbox (Swish test environment)",
        ["Plugins.Payments.Swish.ApiMode.Production"] = "Production",
        ["Plugins.Payments.Swish.CallbackBaseUrl.Invalid"] = "The callback base URL must be an https address on port 443 without query or fragment. It was not saved.",
        ["Plugins.Payments.Swish.CallbackNotPublic"] = "The callback URL is not a public https address; Swish cannot reach it.",
        ["Plugins.Payments.Swish.PayeeAlias.FormatWarning"] = "The Swish number should be 10 digits starting with 123.",
        ["Plugins.Payments.Swish.MissingSekCurrency"] = "Swish needs the currency SEK; add it to the store's currencies.",
        ["Plugins.Payments.Swish.Certificate.Notloaded"] = "No Swish certificate is loaded.",
        ["Plugins.Payments.Swish.Certificate.Uploaded"] = "Certificate {0} (valid until {1}) saved as {2}.",
        ["Plugins.Payments.Swish.Certificate.Uploaded.NoFile"] = "Choose a certificate file to upload.",
        ["Plugins.Payments.Swish.Certificate.PayeeMismatch"] = "The certificate's common name {0} does not match the Swish number {1}.",
        ["Plugins.Payments.Swish.Certificate.ChainMissingIssuer"] = "The issuer of {0} ({1}) is missing from the certificate chain.",
        ["Plugins.Payments.Swish.Certificate.ProductionMismatch"] = "A test certificate ({0}) is used with the production API.",
        ["Plugins.Payments.Swish.Certificate.SandboxMismatch"] = "A production certificate ({0}) is used with the sandbox API.",
        ["Plugins.Payments.Swish.Certificate.Chain.Missing"] = "The certificate file lacks part of its chain: {0}.",
        ["Plugins.Payments.Swish.Certificate.Chain.MissingFile"] = "The missing intermediates were read from {0}.",
        ["Plugins.Payments.Swish.Certificate.Expired"] = "The Swish certificate has expired.",
        ["Plugins.Payments.Swish.Certificate.ExpiringSoon"] = "The Swish certificate expires on {0} ({1} days left).",
        ["Plugins.Payments.Swish.TestConnection.Success"] = "Connected to Swish: {0} (certificate {1}).",
        ["Plugins.Payments.Swish.TestConnection.Failed"] = "Could not connect to Swish: {0}",
        ["Plugins.ZENDATRA.DemoTrial.Extended"] = "The trial period has been extended.",

        // licence
        ["MelveVo.Plugin.Payments.SwishPayment.Licence.Unregistered"] = "Swish payment runs in its trial period until {0}. Enter a serial number to license it.",
        ["MelveVo.Plugin.Payments.SwishPayment.Licence.Expired"] = "The Swish payment licence has expired.",
        ["MelveVo.Plugin.Payments.SwishPayment.Licence.BadProof"] = "The Swish payment licence could not be verified.",
        ["MelveVo.Plugin.Payments.SwishPayment.Licence.BadSerialNumber"] = "The licence server refused the serial number. The trial runs until {0}.",
        ["MelveVo.Plugin.Payments.SwishPayment.Licence.Development"] = "Swish payment runs with a development licence.",
        ["MelveVo.Plugin.Payments.SwishPayment.Licence.ContactToSupport"] = "The licence server could not confirm the serial number; contact support. The trial runs until {0}.",
        ["MelveVo.Plugin.Payments.SwishPayment.Licence.TrialExpired"] = "The Swish payment trial period ended on {0}. Enter a serial number to take Swish payments.",

        // checkout
        ["Plugins.Payments.Swish.PaymentMethodDescription"] = "Pay with Swish",
        ["Plugins.Payments.Swish.PaymentNotConfirmed"] = "The Swish payment has not been confirmed.",
        ["Plugins.Payments.Swish.Fields.PhoneNumber.Warning"] = "Enter a valid Swedish mobile number registered with Swish.",
        ["Plugins.Payments.Swish.InvalidPhoneNumber"] = "The phone number is not valid for Swish.",
        ["Plugins.Payments.Swish.CustomerNotFound"] = "Customer {0} was not found.",
        ["Plugins.Payments.Swish.InvoiceNotFound"] = "The order was not found.",
        ["Plugins.Payments.Swish.GeneralError"] = "The Swish payment could not be started. Please try again.",
        ["Plugins.Payments.Swish.WrongFlow"] = "Swish payment is not available.",
        ["Plugins.Payments.Swish.SekCurrencyMissing"] = "The store has no SEK currency.",
        ["Plugins.Payments.SwishPayment.Errors.BelowMinAmount"] = "The amount is below the minimum for Swish (1 SEK).",
        ["Plugins.Payments.SwishPayment.Errors.InvalidPhoneNumber"] = "The phone number is not valid for Swish.",
        ["ZENDATRA.Swish.RedirectionTip.Hint"] = "You will pay in the Swish app.",
        ["ZENDATRA.Swish.NotConfigured"] = "Swish payment is not configured.",
        ["ZENDATRA.Swish.CurrencyMissing"] = "Swish needs the currency SEK.",
        ["ZENDATRA.Swish.EmptyCart"] = "Your cart is empty.",
        ["ZENDATRA.Swish.OrderTotalMissing"] = "The order total could not be calculated.",
        ["ZENDATRA.Swish.AmountTooLow"] = "The amount is below the minimum for Swish.",
        ["ZENDATRA.Swish.MinOrderSubtotal"] = "The minimum order subtotal is {0}.",
        ["ZENDATRA.Swish.MinOrderTotal"] = "The minimum order total is {0}.",
        ["ZENDATRA.Swish.BillingAddressMissing"] = "Add a billing address to pay with Swish.",
        ["Swish.Checkout.AnonymousNotAllowed"] = "Please log in to check out.",
        ["Swish.Checkout.BillingNotAvailable"] = "The billing address is missing or its country does not allow billing.",
        ["Swish.Checkout.CartEmpty"] = "Your cart is empty.",
        ["Swish.Checkout.CartTotalNotAvailable"] = "The cart total could not be calculated.",
        ["Swish.Checkout.MinSubtotal"] = "The minimum order subtotal is {0}.",
        ["Swish.Checkout.MinTotal"] = "The minimum order total is {0}.",
        ["Swish.Checkout.ShippingNotAvailable"] = "The shipping address is missing or its country does not allow shipping.",
        ["Swish.Warn.NotAllowed"] = "Swish payment is not available.",
        ["Swish.Warn.NoSekCurrency"] = "Swish needs the currency SEK.",
        ["Swish.Warn.InvalidPhone"] = "The phone number is not valid for Swish.",
        ["Swish.Warn.PaymentFailed"] = "The Swish payment could not be started. Please try again.",
        ["Swish.Warn.PaymentNotFound"] = "The Swish payment was not found.",
        ["Swish.Warn.PaymentTimedOut"] = "The Swish payment timed out.",

        // pay page and results
        ["Plugins.MelveVo.SwishPayment.Message.PayRedirect"] = "The payment for {0} cannot be shown.",
        ["Plugins.MelveVo.SwishPayment.Message.OrderStatus"] = "Order {0} is already {1}.",
        ["Plugins.MelveVo.SwishPayment.Message.InvalidTransaction"] = "This payment is not valid.",
        ["Plugins.MelveVo.SwishPayment.Message.ContinueButton"] = "Continue",
        ["Plugins.MelveVo.SwishPayment.Errors.RequestExpired"] = "The payment request has expired. Please try again.",
        ["Plugins.MelveVo.SwishPayment.JournalMessage.Expired"] = "Expired",
        ["MelveVo.Order.ProducInfo"] = "Back to the order",
        ["Return.Home.Page"] = "Back to the shop",
        ["Swish.Payment.Cancel.Cancelled"] = "The Swish payment was cancelled.",
        ["Swish.Payment.Cancel.Cancelled.Details"] = "You can pay the order again from its page.",
        ["Swish.Payment.Return.NoPending"] = "There is no Swish payment in progress.",
        ["Swish.Payment.Return.NotSettled"] = "The payment was received but the order could not be updated yet.",
        ["Swish.Payment.Return.PaidAnotherSession"] = "Order {0} has been paid.",
        ["Swish.Payment.Return.PendingSettlement.Details"] = "The order will be updated shortly; contact the store if it is not.",
        ["Swish.Payment.Return.StillPending"] = "The Swish payment is still in progress.",
        ["Swish.Payment.Return.UnknownCustomer"] = "Customer {0} was not found.",
        ["Swish.Payment.Terminal.Details"] = "No money has been taken. You can try again.",
        ["MelveVo.Plugin.Payments.SwishPayment.Status.Paid"] = "The payment is complete.",
        ["MelveVo.Plugin.Payments.SwishPayment.Status.Declined"] = "The payment was declined in the Swish app.",
        ["MelveVo.Plugin.Payments.SwishPayment.Status.Pending"] = "Waiting for the payment in the Swish app.",

        // errors
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Validation"] = "Swish did not accept the payment details.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Retryable"] = "Swish timed out. Please try again.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Api"] = "Swish could not handle the payment: {0}",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Unknown"] = "The payment failed. Please try again.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.RF07"] = "The payment was declined.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.ACMT03"] = "The phone number is not enrolled in Swish.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.ACMT01"] = "The payer's Swish account is not activated.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.ACMT07"] = "The store's Swish number is not enrolled.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.RP01"] = "The store's Swish number is missing.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.RP02"] = "The payment message is wrongly formatted.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.RP03"] = "The callback URL is missing or not https.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.RP06"] = "A Swish payment is already waiting for this phone number.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.RP09"] = "This payment has already been sent to Swish.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.BE18"] = "The phone number is not valid for Swish.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.AM02"] = "The amount is too large for Swish.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.AM03"] = "The currency is invalid or missing.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.AM06"] = "The amount is below the minimum Swish accepts.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.FF08"] = "The payment reference is invalid.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.BANKIDCL"] = "The payment was cancelled in BankID.",
        ["MelveVo.Plugin.Payments.SwishPayment.Error.Code.DS24"] = "The bank has not answered yet; the payment may still go through. Please wait before paying again.",
        ["Swish.Refund.Detail.RequestTimeout"] = "Swish timed out.",
        ["Swish.Refund.Detail.DailyQuotaExceeded"] = "The amount is too large.",
        ["Swish.Refund.Detail.AlreadyReversed"] = "The refund is larger than what remains of the payment.",
        ["Swish.Refund.Detail.InternalError"] = "Bank system processing error.",
        ["Swish.Refund.Detail.ValidationError"] = "Swish did not accept the refund details.",
        ["Swish.Refund.Detail.EndUserError"] = "The refund was declined.",

        // views
        ["Plugins.Payments.Swish.OverrideForStore"] = "Override for the store",
        ["Plugins.Payments.Swish.Save"] = "Save",
        ["Plugins.Payments.Swish.Certificate"] = "Certificate",
        ["Plugins.Payments.Swish.ApiMode"] = "API mode",
        ["Plugins.Payments.Swish.Certificate.File"] = "Certificate file (.p12/.pfx, or a PEM/DER certificate)",
        ["Plugins.Payments.Swish.Certificate.KeyFile"] = "Private key file (PEM, with a PEM/DER certificate)",
        ["Plugins.Payments.Swish.Certificate.Upload"] = "Upload certificate",
        ["Plugins.Payments.Swish.TestConnection"] = "Test connection",
        ["Plugins.Payments.Swish.License"] = "Licence",
        ["Plugins.Payments.Swish.TrialEnd"] = "Trial period ends",
        ["Plugins.Payments.Swish.ExtendTrial"] = "Extend trial",
        ["Plugins.Payments.Swish.Log"] = "Debug log",
        ["Plugins.Payments.Swish.Log.Download"] = "Download the log",
        ["Plugins.Payments.Swish.Log.Clear"] = "Clear the log",
        ["Plugins.Payments.Swish.TestModeNote"] = "Test mode: Swish's test environment is used and no money is paid.",
        ["Plugins.Payments.Swish.PhoneNumber"] = "Swish phone number",
        ["Plugins.Payments.Swish.PayWithSwish"] = "Pay with Swish",
        ["Plugins.Payments.Swish.Pay.Amount"] = "Amount to pay:",
        ["Plugins.Payments.Swish.Pay.OpenApp"] = "Open the Swish app",
        ["Plugins.Payments.Swish.Pay.SentTo"] = "The payment request was sent to {0}. Open Swish on that phone to pay.",
        ["Plugins.Payments.Swish.Pay.Waiting"] = "Waiting for the payment in Swish. Time left:",
        ["Plugins.Payments.Swish.Pay.Uncertain"] = "The outcome of the payment is not known yet. Check the Swish app before you pay again.",
        ["Plugins.Payments.Swish.Pay.UsePhone"] = "Send to this number",
        ["Plugins.Payments.Swish.Pay.Retry"] = "Try again",
        ["Plugins.Payments.Swish.Pay.Cancel"] = "Cancel the payment",
    };

    private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

    public static async Task InstallAsync() => await LocalizationService.AddOrUpdateLocaleResourceAsync(Resources);

    public static async Task UpdateAsync() => await LocalizationService.AddOrUpdateLocaleResourceAsync(Resources);

    /// <summary>
    /// Removes the plugin's resources whose keys start with the prefix ("*" removes them all)
    /// </summary>
    public static async Task UnInstallAsync(string prefix) =>
        await LocalizationService.DeleteLocaleResourcesAsync(Resources.Keys.Where(key => prefix == "*" || key.StartsWith(prefix, StringComparison.Ordinal)).ToList());
}
