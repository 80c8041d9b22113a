/*
 * Writes debug messages only when verbose logging is on, and keeps the last refund callback status
 * per refund id in the static cache so that a repeated status can be told apart from a new one.
 */
using MelveVo.Plugin.Payments.SwishPayment.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Nop.Core.Caching;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.SwishPayment.Services
{
    /// <summary>
    /// Payment Manager
    /// </summary>
    public partial class SwishPaymentManager : ISwishPaymentManager
    {
        private async Task LogDebugAsync(string message)
        {
            // Nothing is logged if verbose logging is off or no logger is set.
            if (!_showDebugInfo || _zendatraLogger == null) return;
            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Stores a refund status value in the shared cache unless that status is already stored.
        /// </summary>
        /// <param name="refundId">Swish refund identifier.</param>
        /// <param name="statusKey">
        /// Lower-case Swish status value, for example <c>paid</c> or <c>error</c>.
        /// </param>
        /// <returns><c>true</c> when the status was newly stored; <c>false</c> when it was already stored.</returns>
        public async Task<bool> IsRefundCallbackStatusRegisteredAsync(string refundId, string statusKey)
        {
            // Upper-casing the id makes "abc" and "ABC" share one entry; a null refundId throws
            // here.
            var cacheKey = ToCacheKey(SwishDefaults.RefundStatusCacheKey, refundId.ToUpperInvariant(), SwishDefaults.PaymentCacheMinutes);
            var existingStatus = await _staticCacheManager.GetAsync(cacheKey, (string)null);

            // For example, stored "PAID" and incoming "paid" match, so the method returns false
            // and the cache stays as it is.
            if (string.Equals(existingStatus, statusKey, StringComparison.OrdinalIgnoreCase))
                return false;

            // A different status, such as "error" after "paid", replaces the stored value.
            await _staticCacheManager.SetAsync(cacheKey, statusKey);
            return true;
        }
    }
}
