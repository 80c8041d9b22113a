/*
 * Trims a typed payer alias and hands it to NormalizePhoneAsync, and declares two JSON-mapped records:
 * one pairs a payment request with the UTC time it was fetched, the other describes a refund for
 * an order in a store.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework;

namespace MelveVo.Plugin.Payments.SwishPayment.Services
{
    public partial class SwishPaymentManager : ISwishPaymentManager
    {
        public virtual async Task<string> ResolvePayerAliasAsync(string input, Customer customer)
        {
            // Null becomes empty before trimming, so the check below rejects null, empty and blank
            // input alike; for example " 0701 " goes on as "0701".
            input = (input ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input))
                return null;

            // Only trimmed, non-blank input reaches NormalizePhoneAsync, and its result is returned
            // unchanged.
            return await NormalizePhoneAsync(input, customer);
        }

        private sealed class StatusEntry
        {
            [JsonProperty("payment")]
            public SwishPaymentRequest Payment { get; set; }

            /// <summary>
            /// The JsonProperty names fix the serialized keys, so renaming a property here leaves
            /// its JSON key unchanged.
            /// </summary>
            [JsonProperty("fetchedUtc")]
            public DateTime FetchedUtc { get; set; }
        }

        public sealed class RefundEntry
        {
            [JsonProperty("orderId")]
            public int OrderId { get; set; }

            [JsonProperty("storeId")]
            public int StoreId { get; set; }

            [JsonProperty("callbackIdentifier")]
            public string CallbackIdentifier { get; set; }

            [JsonProperty("booked")]
            public bool Booked { get; set; }

            [JsonProperty("notifiedStatusKey")]
            public string NotifiedStatusKey { get; set; }
        }
    }
}
