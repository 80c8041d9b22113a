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
    [AutoValidateAntiforgeryToken]
    public partial class SwishPaymentController : BasePaymentController
    {
        #region Methods

        protected async Task<IActionResult> BuildErrorViewAsync(string warning, string returnUrl = null, string returnText = null)
        {
            return await BuildErrorViewAsync(new List<string>{warning}, returnUrl, returnText);
        }

        protected async Task<IActionResult> BuildErrorViewAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
        {
            ErrorMessageModel model = new ErrorMessageModel()
            {
                ReturnUrl = returnUrl,
                ReturnText = returnText
            };

            foreach (string warning in warnings)
            {
                model.Warnings.Add(warning);
            }
            string viewPath = await ResolveViewPathHelper.GetViewPathAsync(SwishPaymentDefaults.PaymentResultErrorViewPath);
            return View(viewPath, model);
        }

        protected async Task<string> ParseErrorMessageAsync(SwishException exc)
        {
            string firstErrorCode = exc.FirstErrorCode;
            if (string.Equals(firstErrorCode, SwishErrorCodes.Validation, StringComparison.OrdinalIgnoreCase))
                return await GetLocalizedResourceOrDefaultAsync(SwishPaymentDefaults.ErrorValidationMessage);
            if (string.Equals(firstErrorCode, SwishErrorCodes.RetryableFromTs, StringComparison.OrdinalIgnoreCase))
                return await GetLocalizedResourceOrDefaultAsync(SwishPaymentDefaults.ErrorRetryableFromTsMessage);

            string firstErrorMessageKey = SwishStatus.ResourceKeyForError(firstErrorCode);
            if (!firstErrorMessageKey.EndsWith("Unexpected", StringComparison.Ordinal))
                return await GetLocalizedResourceOrDefaultAsync(firstErrorMessageKey);
            if (exc.IsValidation && !string.IsNullOrWhiteSpace(firstErrorCode))
                return string.Format(await GetLocalizedResourceOrDefaultAsync(SwishPaymentDefaults.ErrorApiMessage), exc.Message);

            return await GetLocalizedResourceOrDefaultAsync(firstErrorMessageKey);
        }

        protected async Task<string> ResolveResultWarningAsync(string status, string errorCode)
        {
            return await GetLocalizedResourceOrDefaultAsync(SwishStatus.ResourceKeyForStatus(status, errorCode));
        }

        protected async Task<bool> IsPaymentMethodEnabledAsync()
        {
            return await _pluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) is SwishPaymentProcessor swishPaymentProcessor
                && _pluginManager.IsPluginActive(swishPaymentProcessor);
        }

        private async Task LogDetailedExceptionAsync(string message)
        {
            if (_detailedLoggingEnabled && _detailedLogger != null)
                await _detailedLogger.LogMessageAsync(message);
        }

        #endregion
    }
}
