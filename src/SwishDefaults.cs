namespace MelveVo.Plugin.Payments.SwishPayment;

public static class SwishDefaults {
    #region Urls

    /// <summary>
    /// Live API base
    /// </summary>
    public static string LiveApiBaseUrl => "https://cpc.getswish.net/swish-cpcapi/api";

    /// <summary>
    /// Test API base
    /// </summary>
    public static string TestApiBaseUrl => "https://mss.cpc.getswish.net/swish-cpcapi/api";

    /// <summary>
    /// QR API url
    /// </summary>
    public static string QrApiUrl => "https://mpc.getswish.net/qrg-swish/api";

    /// <summary>
    /// Payment request url (v2, current). Fjärrbetalning
    /// </summary>
    public static string PaymentRequestsV2 => "/v2/paymentrequests";

    /// <summary>
    /// Payment request url (v1, deprecated). Fjärrbetalning
    /// </summary>
    public static string PaymentRequestsV1 => "/v1/paymentrequests";

    /// <summary>
    /// Refund url (v2, current). Reversal
    /// </summary>
    public static string RefundsV2 => "/v2/refunds";

    /// <summary>
    /// Refund url (v1, deprecated). Reversal
    /// </summary>
    public static string RefundsV1 => "/v1/refunds";

    /// <summary>
    /// Currency. Always Sweden
    /// </summary>
    public static string Currency => "SEK";

    /// <summary>
    /// Min amount
    /// </summary>
    public static decimal MinAmount => 1.00M;

    /// <summary>
    /// Max amount
    /// </summary>
    public static decimal MaxAmount => 999999999999.99M;

    /// <summary>
    /// Message max length
    /// </summary>
    public static int MessageMaxLength => 50;

    /// <summary>
    /// Payer payment reference max length
    /// </summary>
    public static int ReferenceMaxLength => 35;

    /// <summary>
    /// Allowed characters for message
    /// </summary>
    public static string MessageAllowedPattern => @"^[ÀÁÂÃÄÅàáâãäåÈÉÊËèéêëÌÍÎÏìíîïÙÚÛÜùúûüÞþÿŠšÇçŒœŸÿÑñŽžØøÆæß^`´¨~*/©®’«»Ííýý''()_&@£$€\-\.,!?+0-9\s]+$";

    /// <summary>
    /// Allowed characters for payer payment reference. Alphanumeric + some symbols
    /// </summary>
    public static string ReferenceAllowedPattern => @"^[a-zA-Z0-9--._]+$";

    /// <summary>
    /// Payer alias
    /// </summary>
    public static string PayerAliasPattern => @"^467[0-9]{8}$";

    /// <summary>
    /// Payee alias
    /// </summary>
    public static string PayeeAliasPattern => @"^123[0-9]{7}$";

    /// <summary>
    /// Callback url has "/{identifier}", must be a GUID
    /// </summary>
    public static string CallbackIdentifierPattern => @"^[A-F0-9]{32}$";

    /// <summary>
    /// User-Agent string with nopCommerce version
    /// </summary>
    public static string UserAgent => "nopCommerce-" + PluginLog.ReleaseVersion + ";SwishPayment-plugin";

    /// <summary>
    /// Outgoing HTTP request timeout
    /// </summary>
    public static int RequestTimeoutSeconds => 30;

    /// <summary>
    /// Total window to wait for a Swish paymentrequest
    /// </summary>
    public static int PaymentRequestLifetimeSeconds => 180;

    /// <summary>
    /// Hard timeout where we stop and decline
    /// </summary>
    public static int PaymentRequestHardTimeoutSeconds => 330;

    /// <summary>
    /// How often to refresh the status fragment on the orderplaced page
    /// </summary>
    public static int StatusPollIntervalMs => 2000;

    /// <summary>
    /// Minimum interval between status requests to Swish
    /// </summary>
    public static int SwishPollMinIntervalMs => 2000;

    /// <summary>
    /// How many times payment status is refreshed after the customer
    /// returns from the Swish app
    /// </summary>
    public static int ReturnPollAttempts => 5;

    /// <summary>
    /// Delay between refresh attempts after the customer returns from the Swish app
    /// </summary>
    public static int ReturnPollDelayMs => 1000;

    /// <summary>
    /// Wait a bit before refunding so Swish has time to deliver the callback
    /// </summary>
    public static int RefundWaitSeconds => 12;

    /// <summary>
    /// Delay between refund polls (ms)
    /// </summary>
    public static int RefundPollDelayMs => 1500;

    /// <summary>
    /// Number of nopCommerce order lookups after a Swish callback
    /// </summary>
    public static int OrderLookupRetries => 6;

    /// <summary>
    /// Delay between callback order lookup retries (ms)
    /// </summary>
    public static int OrderLookupDelayMs => 500;

    /// <summary>
    /// QR size in pixels
    /// </summary>
    public static int QrSize => 300;

    /// <summary>
    /// How long to cache the QR image in memory/cache (minutes)
    /// </summary>
    public static int QrCacheMinutes => 6;

    /// <summary>
    /// How long to cache payment results (minutes)
    /// </summary>
    public static int PaymentCacheMinutes => 1440;

    /// <summary>
    /// Callback body size cap
    /// </summary>
    public static int CallbackMaxBodyLength => 64 * 1024;

    #endregion

    #region Constants

    /// <summary>
    /// Format url with parameters: token (payment request id), redirect_url (all url encoded)
    /// </summary>
    public static string SwishAppUrlFormat => "swish://paymentrequest?token={0}&callbackurl={1}";

    /// <summary>
    /// Certificate directory name under webRoot
    /// </summary>
    public static string CertificateFolder => "Certificates";

    /// <summary>
    /// Certificate file name inside Certificates, format with env name
    /// </summary>
    public static string CertificateFileFormat => "MelveVoSwishPayment.{0}.pfx";

    /// <summary>
    /// File with intermediate certificates, beside the certificate file
    /// </summary>
    public static string IntermediatesFileName => "MelveVoSwishPayment.intermediates.pem";

    /// <summary>
    /// Request header that carries the callback identifier
    /// </summary>
    public static string CallbackHeaderName => "callbackIdentifier";

    /// <summary>
    /// Reason given when the customer cancels a payment request
    /// </summary>
    public static string CancelMessage => "cancelled by customer";

    /// <summary>
    /// Message page view
    /// </summary>
    public static string PaymentResultErrorViewPath => "PaymentResultError";

    /// <summary>
    /// Resource keys of the error messages
    /// </summary>
    public static string ErrorValidationMessage => "MelveVo.Plugin.Payments.SwishPayment.Error.Validation";

    public static string ErrorRetryableFromTsMessage => "MelveVo.Plugin.Payments.SwishPayment.Error.Retryable";

    public static string ErrorApiMessage => "MelveVo.Plugin.Payments.SwishPayment.Error.Api";

    /// <summary>
    /// Session token, checkout payment form
    /// </summary>
    public static string SessionToken => "MelveVoSwishPayment.SessionToken";

    /// <summary>
    /// Session key for order payment info
    /// </summary>
    public static string OrderPaymentInfoSessionKey => "MelveVoSwishPayment.OrderPaymentInfo";

    /// <summary>
    /// Field name for entered phone number
    /// </summary>
    public static string PhoneNumberFieldName => "PhoneNumber";

    /// <summary>
    /// Session key for the phone number
    /// </summary>
    public static string PhoneNumberSessionKey => "MelveVoSwishPayment.PhoneNumber";

    /// <summary>
    /// GenericAttribute key for pending Swish payment request id
    /// </summary>
    public static string PendingPaymentAttribute => "MelveVoSwishPayment.PendingPaymentRequestId";

    /// <summary>
    /// Value for PayByQrCode
    /// </summary>
    public static string PayByValue => "qrcode";

    /// <summary>
    /// Cache key for status
    /// </summary>
    public static string StatusCacheKey => "MelveVoSwishPayment.StatusModel-{0}";

    /// <summary>
    /// Cache key for payment request cache (Get response)
    /// </summary>
    public static string PaymentCacheKey => "MelveVoSwishPayment.PaymentModel-{0}";

    /// <summary>
    /// Cache key for refund
    /// </summary>
    public static string RefundCacheKey => "MelveVoSwishPayment.RefundModel-{0}";

    /// <summary>
    /// Cache key for refund status
    /// </summary>
    public static string RefundStatusCacheKey => "MelveVoSwishPayment.RefundStatusModel-{0}";

    /// <summary>
    /// Cache key for QR image
    /// </summary>
    public static string QrCacheKey => "MelveVoSwishPayment.QrModel-{0}";

    #endregion

    #region Routes

    /// <summary>
    /// Callback route (paymentRequest callback = server to server)
    /// </summary>
    public static string CallbackRoute => "MelveVo.SwishPayment.Callback";

    /// <summary>
    /// Callback url
    /// </summary>
    public static string CallbackUrl => "Plugins/SwishPayment/Callback/{identifier}";

    /// <summary>
    /// Refund callback route
    /// </summary>
    public static string RefundCallbackRoute => "MelveVo.SwishPayment.RefundCallback";

    /// <summary>
    /// Refund callback url
    /// </summary>
    public static string RefundCallbackUrl => "Plugins/SwishPayment/RefundCallback/{identifier}";

    /// <summary>
    /// Redirect handler route, Swish redirects here via SwishApp
    /// </summary>
    public static string RedirectHandlerRoute => "MelveVo.SwishPayment.RedirectHandler";

    /// <summary>
    /// Redirect handler url
    /// </summary>
    public static string RedirectHandlerUrl => "Plugins/SwishPayment/RedirectHandler";

    /// <summary>
    /// Start payment route
    /// </summary>
    public static string StartPaymentRoute => "MelveVo.SwishPayment.StartPayment";

    /// <summary>
    /// Start payment url
    /// </summary>
    public static string StartPaymentUrl => "Plugins/SwishPayment/StartPayment";

    /// <summary>
    /// Pay route, switch to SwishApp
    /// </summary>
    public static string PayRoute => "MelveVo.SwishPayment.Pay";

    /// <summary>
    /// Pay url
    /// </summary>
    public static string PayUrl => "Plugins/SwishPayment/Pay";

    /// <summary>
    /// Status poll route
    /// </summary>
    public static string StatusRoute => "MelveVo.SwishPayment.Status";

    /// <summary>
    /// Status poll url
    /// </summary>
    public static string StatusUrl => "Plugins/SwishPayment/Status";

    /// <summary>
    /// Route to switch to manual phone number
    /// </summary>
    public static string UsePhoneRoute => "MelveVo.SwishPayment.UsePhone";

    /// <summary>
    /// Switch to phone url
    /// </summary>
    public static string UsePhoneUrl => "Plugins/SwishPayment/UsePhone";

    /// <summary>
    /// QR route
    /// </summary>
    public static string QrRoute => "MelveVo.SwishPayment.QrCode";

    /// <summary>
    /// QR url
    /// </summary>
    public static string QrUrl => "Plugins/SwishPayment/QrCode";

    /// <summary>
    /// Return handler route
    /// </summary>
    public static string ReturnHandlerRoute => "MelveVo.SwishPayment.ReturnHandler";

    /// <summary>
    /// Return handler url
    /// </summary>
    public static string ReturnHandlerUrl => "Plugins/SwishPayment/ReturnHandler";

    /// <summary>
    /// Cancel handler route
    /// </summary>
    public static string CancelHandlerRoute => "MelveVo.SwishPayment.CancelHandler";

    /// <summary>
    /// Cancel handler url
    /// </summary>
    public static string CancelHandlerUrl => "Plugins/SwishPayment/CancelHandler";

    #endregion
}
