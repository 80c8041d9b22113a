/*
 * Serves the admin configuration page of the Swish payment method. The GET action builds a
 * ConfigurationModel from the SwishPaymentSettings of the active store scope and queues warnings
 * about the callback URL, the payee alias, the certificate and the SEK currency. Three POST
 * actions share the name Configure and are told apart by the submit button in the form: save,
 * uploadcertificate or testconnection. Each one checks the ManagePaymentMethods permission, stores
 * or tests settings, queues notifications and then re-renders by calling the GET action, so the
 * messages and the freshly loaded settings appear together. Other actions clear or download the
 * ZENDATRALogger log and call TestDataPlugin.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Models;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Extensions;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;


namespace MelveVo.Plugin.Payments.SwishPayment.Controllers
{
    public class SwishPaymentSettingsController : BaseAdminController
    {

        #region Constants And Fields

        /// <summary>
        /// Upper bound for an uploaded certificate or key file, 1024 * 1024 = 1,048,576 bytes;
        /// ReadFileAsync throws above it.
        /// </summary>
        private const int MaxCertificateBytes = 1024 * 1024;

        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly INotificationService _notificationService;
        private readonly IPermissionService _permissionService;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreContext _storeContext;
        private readonly ISwishApiClient _swishApiClient;
        private readonly ISwishCertificateProvider _certificateProvider;
        private readonly ISwishPaymentManager _swishPaymentManager;

        private readonly TestDataPlugin _testDataPlugin;

        /// <summary>
        /// Copied from the injected settings when the controller is built, so it holds the flag as
        /// it was at the start of the request, not any value saved during the request.
        /// </summary>
        private bool _showDebugInfo = false;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion


        #region Ctor

        public SwishPaymentSettingsController(
            ISwishPaymentManager swishPaymentManager,
            ISwishApiClient swishApiClient,
            ISwishCertificateProvider certificateProvider,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IPermissionService permissionService,
            IStoreContext storeContext,
            ILogger logger,
            SwishPaymentSettings swishPaymentSettings,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger)
        {
            _swishPaymentManager = swishPaymentManager;
            _swishApiClient = swishApiClient;
            _certificateProvider = certificateProvider;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _permissionService = permissionService;
            _storeContext = storeContext;
            _logger = logger;
            _testDataPlugin = testDataPlugin;
            
            // This captured value gates LogDebugAsync for the rest of the request.
            _showDebugInfo = swishPaymentSettings.showDebugInfo;

            _zendatraLogger = zendatraLogger;
        }

        #endregion


        #region Utilities


        /// <summary>
        /// Writes to the ZENDATRALogger log only when debug output was enabled at construction;
        /// otherwise the message is dropped.
        /// </summary>
        private async Task LogDebugAsync(string message) {
            if (_showDebugInfo) await _zendatraLogger.LogMessageAsync(message);
        }


        /// <summary>
        /// Builds a view path by appending "Views/", the view name and ".cshtml" to
        /// PluginLog.Folder, so "Configure" becomes PluginLog.Folder + "Views/Configure.cshtml".
        /// </summary>
        private string GetViewPath(string viewName)
        {
            return PluginLog.Folder + "Views/" + viewName + ".cshtml";
        }


        /// <summary>
        /// Shows the text from TestDataPlugin.GetMessageAboutLicenceAsync as an error notification,
        /// and does nothing when that text is null or empty.
        /// </summary>
        private async Task UpdateMsgListLicenceAsync()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
            {
                ErrorNotification(message);
            }
        }


        private void ErrorNotification(string message, bool fade = true)
        {
            _notificationService.ErrorNotification(message, fade);
        }


        private void WarningNotification(string message, bool fade = true) {
            _notificationService.WarningNotification(message, fade);
        }


        private void SuccessNotification(string message, bool fade = true) {
            _notificationService.SuccessNotification(message, fade);
        }


        /// <summary>
        /// Keeps only digit characters and treats null as empty. For example, "123 456-78 90"
        /// becomes "1234567890", and a value with no digits becomes "".
        /// </summary>
        private static string NormalizePayeeAlias(string value) {
            return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        }


        /// <summary>
        /// Clears the setting service cache and also removes the all-settings dictionary from the
        /// static cache, so the next LoadSettingAsync reads the newly saved values.
        /// </summary>
        private async Task ClearSettingsCacheAsync()
        {
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        }

        #endregion


        #region Methods
        

        /// <summary>
        /// Builds the page from stored settings. Every POST action ends by calling this method, so
        /// anything they queue is shown on the page it renders.
        /// </summary>
        public async Task<IActionResult> Configure()
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            

            // Runs before any resource lookup below, so the resource keys used for the warnings
            // can be found.
            await InstallLocaleResources.UpdateAsync();

            // A store scope of 0 means the settings shared by all stores; a positive value selects
            // one store's overrides.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            var swishPaymentSettings = await _settingService.LoadSettingAsync<SwishPaymentSettings>(storeScope);

            

            var model = new ConfigurationModel
            {
                UseSandbox = swishPaymentSettings.UseSandbox,
                PayeeAlias = swishPaymentSettings.PayeeAlias,
                CallbackUrl = _swishPaymentManager.GetCallbackUrl(swishPaymentSettings),
                CallbackBaseUrl = swishPaymentSettings.CallbackBaseUrl,
                CertificatePath = swishPaymentSettings.CertificatePath,
                CertificatePassword = string.Empty,
                HasCertificatePassword = !string.IsNullOrEmpty(swishPaymentSettings.CertificatePassword),
                CreateOrderModeId = (int)swishPaymentSettings.CreateOrderMode,
                SkipPaymentInfo = swishPaymentSettings.SkipPaymentInfo,
                ShowPhoneNumberField = swishPaymentSettings.ShowPhoneNumberField,
                Message = swishPaymentSettings.Message,
                RedirectionTip = swishPaymentSettings.RedirectionTip,
                AdditionalFee = swishPaymentSettings.AdditionalFee,
                AdditionalFeePercentage = swishPaymentSettings.AdditionalFeePercentage,
                showDebugInfo = swishPaymentSettings.showDebugInfo,
                SerialNumber = swishPaymentSettings.SerialNumber,

                CreateOrderModeValues = await swishPaymentSettings.CreateOrderMode.ToSelectListAsync(),
                ActiveStoreScopeConfiguration = storeScope
            };

            

            // Fills one RedirectionTip per language from the localized setting of that language,
            // so the view can edit each translation.
            await AddLocalesAsync(_languageService, model.Locales, async (locale, languageId) =>
            {
                locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(swishPaymentSettings, o => o.RedirectionTip, languageId, 0, false, false);
            });            

            model.ApiMode = await _localizationService.GetResourceAsync(swishPaymentSettings.UseSandbox ? "Plugins.Payments.Swish.ApiMode.Sandbox" : "Plugins.Payments.Swish.ApiMode.Production");
            // Describe supplies every certificate detail used below, including load state, expiry,
            // chain and environment checks.
            model.Certificate = _certificateProvider.Describe(swishPaymentSettings);
            model.HasCertificate = model.Certificate.Loaded;
            // A file that exists but fails to load shows the provider's own error; a missing file
            // shows the generic "not loaded" resource.
            if (!model.Certificate.Loaded)
                model.CertificateError = model.Certificate.FileExists
                    ? model.Certificate.Error
                    : await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.Notloaded");

            model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();
            // Override checkboxes only apply to a specific store, so at scope 0 they keep their
            // default values.
            if (storeScope > 0)
            {
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.UseSandbox, storeScope);
                model.PayeeAlias_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.PayeeAlias, storeScope);
                model.CertificatePath_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.CertificatePath, storeScope);
                model.CertificatePassword_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.CertificatePassword, storeScope);
                model.CallbackBaseUrl_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.CallbackBaseUrl, storeScope);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.CreateOrderMode, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.SkipPaymentInfo, storeScope);
                model.ShowPhoneNumberField_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.ShowPhoneNumberField, storeScope);
                model.Message_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.Message, storeScope);
                model.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.RedirectionTip, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.AdditionalFeePercentage, storeScope);
            }

            if (_testDataPlugin.HasErrors())
            {
                foreach (var message in _testDataPlugin.GetErrors())
                {
                    ErrorNotification(message);
                }
            }

            await UpdateMsgListLicenceAsync();

            // Warns when the callback URL looks unreachable from outside: it contains "localhost"
            // or "127.0.0", or it uses plain http. A null URL is checked as an empty string and
            // raises no warning.
            var callbackUrl = model.CallbackUrl ?? string.Empty;
            if (callbackUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) ||
                callbackUrl.Contains("127.0.0", StringComparison.OrdinalIgnoreCase) ||
                callbackUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                var message = await _localizationService.GetResourceAsync("Plugins.Payments.Swish.CallbackNotPublic");
                WarningNotification(message);
            }

            // The stored alias is normalized the same way the save action does before it is
            // matched against SwishDefaults.PayeeAliasPattern. An empty alias skips the format
            // warning.
            var storedPayeeAlias = NormalizePayeeAlias(swishPaymentSettings.PayeeAlias);
            if (storedPayeeAlias.Length > 0 && !Regex.IsMatch(storedPayeeAlias, SwishDefaults.PayeeAliasPattern))
            {
                WarningNotification(await _localizationService.GetResourceAsync("Plugins.Payments.Swish.PayeeAlias.FormatWarning"));
            }

            if (model.Certificate.Loaded)
            {
                // Applies only in production mode with a non-empty alias. Because the test is "!=
                // true", an unknown (null) comparison result also raises the warning.
                if (!swishPaymentSettings.UseSandbox && storedPayeeAlias.Length > 0 && model.Certificate.CommonNameMatchesPayeeAlias != true)
                    WarningNotification(string.Format(
                        await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.PayeeMismatch"),
                        model.Certificate.CommonName, storedPayeeAlias));
                if (!string.IsNullOrEmpty(model.Certificate.ChainMissingIssuer)) {
                    var missingIssuerTmpl = await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.ChainMissingIssuer");
                    // The first placeholder gets the name of the last certificate in the chain
                    // (null if the chain is empty), and the second gets the missing issuer.
                    WarningNotification(string.Format(missingIssuerTmpl, model.Certificate.Chain.LastOrDefault()?.Name, model.Certificate.ChainMissingIssuer));
                }
                if (model.Certificate.EnvironmentMismatch == true)
                {
                    // A test certificate selects the ProductionMismatch text; any other
                    // certificate selects SandboxMismatch. Either text receives the detected Swish
                    // root.
                    var resourceKey = model.Certificate.IsTestCertificate
                        ? "Plugins.Payments.Swish.Certificate.ProductionMismatch"
                        : "Plugins.Payments.Swish.Certificate.SandboxMismatch";
                    WarningNotification(string.Format(await _localizationService.GetResourceAsync(resourceKey), model.Certificate.SwishRoot));
                }
                if (model.Certificate.IntermediatesMissing)
                {
                    WarningNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.Chain.Missing"), model.Certificate.ChainNotes));
                    // The second warning is added only when the provider reports an intermediates
                    // file; it names SwishDefaults.IntermediatesFileName followed by that file in
                    // parentheses.
                    if (!string.IsNullOrEmpty(model.Certificate.IntermediatesFile))
                    {
                        WarningNotification(string.Format(
                            await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.Chain.MissingFile"),
                            $"{SwishDefaults.IntermediatesFileName} ({model.Certificate.IntermediatesFile})"));
                    }
                }
                // Expiry is an error and replaces the expiring-soon warning. Otherwise, with 30 or
                // fewer days left (for example 12), a warning shows the NotAfter date as
                // yyyy-MM-dd and the day count.
                if (model.Certificate.IsExpired)
                {
                    ErrorNotification(await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.Expired"));
                }
                else if (model.Certificate.DaysLeft <= 30)
                {
                    WarningNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.ExpiringSoon"), model.Certificate.NotAfter?.ToString("yyyy-MM-dd"), model.Certificate.DaysLeft));
                }
            }

            // Only checks that a SEK currency can be found; a null result only adds a warning and
            // the page still renders.
            var sekCurrency = await _swishPaymentManager.GetSekCurrencyAsync();
            if (sekCurrency is null)
            {
                var missingCurrencyMessage = await _localizationService.GetResourceAsync("Plugins.Payments.Swish.MissingSekCurrency");
                WarningNotification(missingCurrencyMessage);
            }

            return View(GetViewPath("Configure"), model);

        }


        /// <summary>
        /// Handles the form only when it contains the "save" button. The other submit buttons are
        /// routed to UploadCertificate and TestConnection by their own FormValueRequired
        /// attributes.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // Invalid input re-renders the page from stored settings, so the posted values are not
            // shown back and nothing is saved.
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // Settings are loaded for the active scope and changed in place, so fields missing
            // from the form keep their stored values.
            var swishPaymentSettings = await _settingService.LoadSettingAsync<SwishPaymentSettings>(storeScope);

            swishPaymentSettings.UseSandbox = model.UseSandbox;
            swishPaymentSettings.PayeeAlias = NormalizePayeeAlias(model.PayeeAlias);
            var callbackBase = (model.CallbackBaseUrl ?? string.Empty).Trim();
            // A non-empty base URL is accepted only if it is absolute https on port 443 with no
            // query, fragment or user info. An explicit port such as 8443 fails this test.
            // GetLeftPart(UriPartial.Path) keeps scheme, host and path.
            if (callbackBase.Length > 0 && Uri.TryCreate(callbackBase, UriKind.Absolute, out var callbackUri) &&
                callbackUri.Scheme == Uri.UriSchemeHttps && callbackUri.Port == 443 &&
                string.IsNullOrEmpty(callbackUri.Query) &&
                string.IsNullOrEmpty(callbackUri.Fragment) && string.IsNullOrEmpty(callbackUri.UserInfo))
                callbackBase = callbackUri.GetLeftPart(UriPartial.Path);
            else if (callbackBase.Length > 0)
            {
                WarningNotification(await _localizationService.GetResourceAsync("Plugins.Payments.Swish.CallbackBaseUrl.Invalid"));
                callbackBase = string.Empty;
            }

            // A trailing slash is removed, so a base ending in "/swish/" is stored ending in
            // "/swish".
            swishPaymentSettings.CallbackBaseUrl = callbackBase.TrimEnd('/');
            swishPaymentSettings.CertificatePath = (model.CertificatePath ?? string.Empty).Trim();
            // A blank password field means "keep the current one". Only a null stored password is
            // replaced, with an empty string.
            if (!string.IsNullOrEmpty(model.CertificatePassword))
            {
                swishPaymentSettings.CertificatePassword = model.CertificatePassword;
            }
            else
            {
                swishPaymentSettings.CertificatePassword ??= string.Empty;
            }

            swishPaymentSettings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;
            swishPaymentSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            swishPaymentSettings.ShowPhoneNumberField = model.ShowPhoneNumberField;
            // Angle brackets become spaces before trimming, and an empty result falls back to
            // "Payment". The message is then cut to SwishDefaults.MessageMaxLength + 10
            // characters.
            swishPaymentSettings.Message = (model.Message ?? string.Empty).Replace('<', ' ').Replace('>', ' ').Trim();
            if (string.IsNullOrWhiteSpace(swishPaymentSettings.Message))
                swishPaymentSettings.Message = "Payment";
            if (swishPaymentSettings.Message.Length > SwishDefaults.MessageMaxLength + 10)
                swishPaymentSettings.Message = swishPaymentSettings.Message.Substring(0, SwishDefaults.MessageMaxLength + 10);
            swishPaymentSettings.RedirectionTip = (model.RedirectionTip ?? string.Empty).Trim();
            swishPaymentSettings.AdditionalFee = model.AdditionalFee;
            swishPaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            swishPaymentSettings.showDebugInfo = model.showDebugInfo;

            swishPaymentSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // The debug flag and SerialNumber are always stored with store id 0, so they ignore
            // the store scope and the override checkboxes.
            await _settingService.SaveSettingAsync(swishPaymentSettings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(swishPaymentSettings, x => x.SerialNumber, 0, false);  // 0 - setting common for all stores

            // For each field, the platform stores the value at the scope when the override box is
            // ticked or the scope is 0, and otherwise removes the store-level value. Cache
            // clearing is turned off here and done once afterwards.
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.PayeeAlias, model.PayeeAlias_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.CertificatePath, model.CertificatePath_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.CertificatePassword, model.CertificatePassword_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.CallbackBaseUrl, model.CallbackBaseUrl_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.ShowPhoneNumberField, model.ShowPhoneNumberField_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.Message, model.Message_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(swishPaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);
            await _settingService.ClearCacheAsync();

            //the common RedirectionTip setting may be missing; create it before saving the localized values
            if (!(await _settingService.SettingExistsAsync(swishPaymentSettings, x => x.RedirectionTip)))
            {
                // This runs after ClearCacheAsync, so the existence check reads from storage
                // instead of stale cached data.
                await _settingService.SaveSettingAsync(swishPaymentSettings, x => x.RedirectionTip);
            }

            // The all-settings dictionary is dropped here, after the last setting write, so later
            // reads see the new values.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Every language's RedirectionTip is saved trimmed, and a null value is saved as an
            // empty string.
            foreach (var locale in model.Locales)
            {
                await _localizationService.SaveLocalizedSettingAsync(swishPaymentSettings,
                    x => x.RedirectionTip,
                    locale.LanguageId,
                    (locale.RedirectionTip ?? "").Trim());
            }

            await _testDataPlugin.RefreshRegisterAsync();

            // Called after the new path and password are persisted, and before the Configure call
            // below describes the certificate again.
            _certificateProvider.Invalidate();

            // The OR uses both the flag captured at request start and the posted one. Turning
            // debug on logs this save at once, and turning it off still logs this save one last
            // time.
            if (_showDebugInfo || model.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync($"Configure - storeScope : {storeScope}, " +
                    $"UseSandbox : {swishPaymentSettings.UseSandbox}, PayeeAlias : {swishPaymentSettings.PayeeAlias}, " +
                    $"CertificatePath : {swishPaymentSettings.CertificatePath}, " +
                    $"CreateOrderMode : {swishPaymentSettings.CreateOrderMode}, " +
                    $"ShowPhoneNumberField : {swishPaymentSettings.ShowPhoneNumberField}, " +
                    $"CallbackBaseUrl : {swishPaymentSettings.CallbackBaseUrl}"
                );
            }

            
            var message = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
            SuccessNotification(message);
            
            // Re-runs the GET action, so the page shows the saved values together with the success
            // message and any warnings.
            return await Configure();
        }


        /// <summary>
        /// ActionName lets this method answer a post to Configure. It runs only when the form
        /// carries the "uploadcertificate" button.
        /// </summary>
        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("uploadcertificate")]
        public async Task<IActionResult> UploadCertificate(ConfigurationModel model, IFormFile uploadCertificateFile, IFormFile uploadKeyFile, string uploadPassword)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var swishPaymentSettings = await _settingService.LoadSettingAsync<SwishPaymentSettings>(storeScope);

            // A missing or zero-length certificate file stops the upload with an error; nothing is
            // saved.
            if (uploadCertificateFile is null || uploadCertificateFile.Length <= 0)
            {
                var message = await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.Uploaded.NoFile");
                ErrorNotification(message);
                return await Configure();
            }

            // The password comes from the upload field first, then from the password field of the
            // main form, and finally from the stored setting. For example, with both fields blank
            // the stored password is passed on.
            var password = !string.IsNullOrEmpty(uploadPassword) ? uploadPassword : !string.IsNullOrEmpty(model?.CertificatePassword) ? model.CertificatePassword : swishPaymentSettings.CertificatePassword;

            try
            {
                var certBytes = await ReadFileAsync(uploadCertificateFile);
                // The key file is optional; ReadFileAsync returns null when it is absent or empty,
                // and that null is passed on.
                var keyBytes = await ReadFileAsync(uploadKeyFile);
                var (relativePath, normalizedPassword) = await _certificateProvider.SaveUploadedAsync(storeScope, certBytes, uploadCertificateFile.FileName, password, keyBytes);

                swishPaymentSettings.CertificatePath = relativePath;
                // The provider returns the path and password to store; a null password is stored
                // as an empty string. Both are written at the current scope without override
                // checks.
                swishPaymentSettings.CertificatePassword = normalizedPassword ?? string.Empty;
                await _settingService.SaveSettingAsync(swishPaymentSettings, x => x.CertificatePath, storeScope, false);
                await _settingService.SaveSettingAsync(swishPaymentSettings, x => x.CertificatePassword, storeScope, false);
                // Caches are cleared before Describe reads the settings object and before
                // Configure reloads the settings.
                await ClearSettingsCacheAsync();

                var info = _certificateProvider.Describe(swishPaymentSettings);

                var message = await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.Uploaded");
                SuccessNotification(string.Format(message, info.CommonName, info.NotAfter?.ToString("yyyy-MM-dd"), relativePath), true);

                await LogDebugAsync($"UploadCertificate - storeScope : {storeScope}, cert : {uploadCertificateFile.FileName}, key : " +
                    $"{(uploadKeyFile != null ? uploadKeyFile.FileName : "n/a")}, path : {relativePath}, subject : {info.CommonName}, notAfter : {info.NotAfter}, chain : {info.ChainLength}");
            }
            catch (Exception exception)
            {
                await _logger.WarningAsync($"Swish - certificate upload failed : {exception.Message}", exception);
                ErrorNotification(exception.Message, true);
            }

            return await Configure();
        }


        /// <summary>
        /// Runs when the form carries the "testconnection" button. It tests the stored settings,
        /// not any unsaved values on the form.
        /// </summary>
        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("testconnection")]
        public async Task<IActionResult> TestConnection()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var swishPaymentSettings = await _settingService.LoadSettingAsync<SwishPaymentSettings>(storeScope);

            // Without a certificate file no request is attempted; the same "not loaded" message as
            // the GET page is shown.
            if (!_certificateProvider.CertificateFileExists(swishPaymentSettings))
            {
                var missingMessage = await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Certificate.Notloaded");
                ErrorNotification(missingMessage);
                return await Configure();
            }

            // The returned message fills the success or failure template. On success the
            // certificate's common name is also included.
            var (ok, message) = await _swishApiClient.TestConnectionAsync(swishPaymentSettings);
            var info = _certificateProvider.Describe(swishPaymentSettings);

            if (ok)
            {
                var success = await _localizationService.GetResourceAsync("Plugins.Payments.Swish.TestConnection.Success");
                SuccessNotification(string.Format(success, message, info.CommonName), true);
            }
            else
            {
                var failed = await _localizationService.GetResourceAsync("Plugins.Payments.Swish.TestConnection.Failed");
                ErrorNotification(string.Format(failed, message), true);
            }

            // Logs the environment name together with the key storage details reported by
            // Describe, to help explain a failed test.
            await LogDebugAsync($"TestConnection - storeScope : {storeScope}, env : {SwishEnvironment.GetName(swishPaymentSettings.UseSandbox)}, ok : {ok}, keyStorage : {info.KeyStorage}, notes : {info.KeyStorageNotes} , message : {message}");

            return await Configure();
        }


        [HttpPost]
        public async Task<IActionResult> ClearLogFile()
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // After the log is cleared, the redirect lets a page refresh repeat the GET action
            // instead of the POST.
            _zendatraLogger.ClearLogFile();

            return RedirectToAction("Configure", "SwishPaymentSettings", new { area = "Admin" });

        }


        public async Task<IActionResult> GetLogFile()
        {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // A null result means the log could not be read; the user is then sent back to the
            // configuration page instead of getting a file.
            var bytes = await _zendatraLogger.ReadAllBytesAsync();
            if (bytes != null)
            {
                // The download is named after the log file's own name, without its folder.
                return File(bytes, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
            }

            //if there has been an error, return to the payment method configuration page 
            return RedirectToAction("Configure", "SwishPaymentSettings", new { area = "Admin" });

        }


        [HttpPost]
        public async Task<IActionResult> ExtendTrial() {

            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();


            // A false result logs TestDataPlugin's debug text and shows its errors; a true result
            // shows the localized success message.
            if (!await _testDataPlugin.RenewTrialPeriodAsync()) {

                await LogDebugAsync(_testDataPlugin.GetDebug());

                if (_testDataPlugin.HasErrors()) {
                    foreach (var message in _testDataPlugin.GetErrors()) {
                        ErrorNotification(message);
                    }
                }
            } else {

                var message = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.DemoTrial.Extended");

                SuccessNotification(message);

            }

            // Always redirects to the GET page, so the queued notifications appear there.
            return RedirectToAction("Configure", "SwishPaymentSettings", new { area = "Admin" });

        }


        /// <summary>
        /// Returns null for a missing or empty file, and throws SwishException above
        /// MaxCertificateBytes; UploadCertificate catches that exception and shows it.
        /// </summary>
        private static async Task<byte[]> ReadFileAsync(IFormFile file) {
            if (file is null || file.Length <= 0) return null;
            if (file.Length > MaxCertificateBytes)
                throw new SwishException("Certificate/key file is too large.");
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            // The whole file is buffered in memory. The size check above limits this buffer to 1
            // MiB.
            return stream.ToArray();
        }

        #endregion

    }

}
