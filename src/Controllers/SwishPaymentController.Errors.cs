/*
 * Shared helpers for the controller's actions. They render the plugin's error view from one or
 * several warnings, turn a Swish API exception or a payment status into a localized message, check
 * that the Swish payment plugin is loaded and active, and write debug messages. The resource
 * lookup and the debug flag come from other parts of the same partial class.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using MelveVo.Plugin.Payments.SwishPayment.Models;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core.Domain.Orders;
using Nop.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SwishPayment.Controllers
{
    /// <summary>
    /// Controller for SwishPayment plugin
    /// </summary>
    public partial class SwishPaymentController : BasePaymentController
    {
        #region Methods

        protected async Task<IActionResult> BuildErrorViewAsync(string warning, string returnUrl = null, string returnText = null)
        {
            // Wraps a single warning in a list so both overloads render the same view.
            return await BuildErrorViewAsync(new List<string>{warning}, returnUrl, returnText);
        }

        protected async Task<IActionResult> BuildErrorViewAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
        {
            // The return link and its text may be null and are passed to the view as given.
            ErrorMessageModel model = new ErrorMessageModel()
            {
                ReturnUrl = returnUrl,
                ReturnText = returnText
            };

            foreach (string warning in warnings)
            {
                model.Warnings.Add(warning);
            }
            string viewPath = await ResolveViewPathHelper.GetViewPathAsync(SwishDefaults.PaymentResultErrorViewPath);
            return View(viewPath, model);
        }

        protected async Task<string> ParseErrorMessageAsync(SwishException exc)
        {
            // Resolution order is: the validation code, then the retryable code, then a specific
            // resource from the status helper, then the exception message placed into the generic
            // API error text for validation exceptions, and finally the helper's unknown-error
            // resource.
            string firstErrorCode = exc.FirstErrorCode;
            if (string.Equals(firstErrorCode, SwishErrorCodes.Validation, StringComparison.OrdinalIgnoreCase))
                return await GetResourceAsync(SwishDefaults.ErrorValidationMessage);
            if (string.Equals(firstErrorCode, SwishErrorCodes.RetryableFromTs, StringComparison.OrdinalIgnoreCase))
                return await GetResourceAsync(SwishDefaults.ErrorRetryableFromTsMessage);

            string firstErrorMessageKey = SwishStatus.ResourceKeyForError(firstErrorCode);
            // A key ending in "Unknown" marks a code that has no resource of its own.
            if (!firstErrorMessageKey.EndsWith("Unknown", StringComparison.Ordinal))
                return await GetResourceAsync(firstErrorMessageKey);
            // For example, a validation exception with an unmapped code shows its own message
            // formatted into the generic API error resource.
            if (exc.IsValidation && !string.IsNullOrWhiteSpace(firstErrorCode))
                return string.Format(await GetResourceAsync(SwishDefaults.ErrorApiMessage), exc.Message);

            return await GetResourceAsync(firstErrorMessageKey);
        }

        protected async Task<string> ResolveResultWarningAsync(string status, string errorCode)
        {
            // The resource key depends on both the status and the error code, so one status can
            // map to different texts.
            return await GetResourceAsync(SwishStatus.ResourceKeyForStatus(status, errorCode));
        }

        protected async Task<bool> IsPaymentMethodEnabledAsync()
        {
            // Returns false both when the system name loads nothing and when it loads something
            // other than the Swish processor.
            return await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) is SwishPaymentProcessor swishPaymentProcessor
                && _paymentPluginManager.IsPluginActive(swishPaymentProcessor);
        }

        private async Task LogDebugAsync(string message)
        {
            // Without the debug flag or the logger this does nothing. Callers that test the flag
            // first only skip building the message.
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        #endregion
    }
}
