/*
 * Keeps the Swish payment state. It turns typed phone input into a Swish number using the country
 * of the customer's billing address. It writes pending payments and refund entries as JSON into
 * the static cache, keyed by the upper-cased id. It records the payment method once in an order's
 * custom values. When restoring a pending payment, it calls CachePendingAsync first and overwrites
 * the customer's stored copy only when that copy has the same id.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

public partial class SwishPaymentManager : ISwishPaymentManager
{
    #region Methods

    /// <summary>
    /// Normalize the input to a Swish mobile number, using the customer's billing country.
    /// </summary>
    public async Task<string?> NormalizePhoneAsync(string? input, Customer? customer)
    {
        // Blank or whitespace input gives null before any customer or country lookup.
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // countryCode stays null when there is no customer, no billing address, no usable country
        // id or no country found, and Normalize then receives null as the country.
        string? countryCode = null;

        if (customer is not null)
        {
            var address = await this._customerService.GetCustomerBillingAddressAsync(customer);

            // The pattern matches only a non-null id above zero, so a missing address or a country
            // id of 0 skips the country lookup.
            if (address?.CountryId is int countryId and > 0)
            {
                var country = await this._countryService.GetCountryByIdAsync(countryId);
                countryCode = country?.TwoLetterIsoCode;
            }
        }

        return SwishPhoneHelper.Normalize(input, countryCode);
    }

    /// <summary>
    /// Save the pending payment in the short-term cache.
    /// </summary>
    public async Task SavePendingAsync(SwishPendingPayment pending)
    {
        // A pending payment whose id SwishUuid.IsValid rejects is dropped without an error, so
        // nothing is written under a malformed key.
        if (pending is null || !SwishUuid.IsValid(pending.Id))
            return;

        // Upper-casing the id makes ids that differ only in letter case map to one cache key,
        // which is how lookups with either case reach the same entry.
        await this._staticCacheManager.SetAsync(
            ToCacheKey(
                SwishDefaults.PaymentCacheKey,
                pending.Id.ToUpperInvariant(),
                SwishDefaults.PaymentCacheMinutes),
            JsonConvert.SerializeObject(pending));
    }

    /// <summary>
    /// Save the refund entry in the short-term cache.
    /// </summary>
    public async Task SaveRefundEntryAsync(string refundId, RefundEntry entry)
    {
        // Unlike SavePendingAsync, the refund id is not validated here, and a null refundId throws
        // on ToUpperInvariant; refund keys use the refund prefix but the same minutes value as
        // payments.
        await this._staticCacheManager.SetAsync(
            ToCacheKey(
                SwishDefaults.RefundCacheKey,
                refundId.ToUpperInvariant(),
                SwishDefaults.PaymentCacheMinutes),
            JsonConvert.SerializeObject(entry));
    }

    /// <summary>
    /// Store the payment method in the order's custom values.
    /// </summary>
    public async Task MarkOrderPaidAsync(Order order, string method)
    {
        // A blank method name leaves the order untouched.
        if (string.IsNullOrWhiteSpace(method))
            return;

        // The order is reloaded by id, so the passed instance's own field values are neither read
        // nor written back; the update below saves the reloaded instance.
        order = await this._orderService.GetOrderByIdAsync(order.Id);
        var customValues = this._paymentService.DeserializeCustomValues(order);
        // The custom-value key is the localized text of this resource; when it comes back blank,
        // the plug-in's system name is used instead.
        var customValueKey = await this._localizationService.GetResourceAsync("Nop.PaymentMethodRequestParameter.CustomerDevice");

        if (string.IsNullOrWhiteSpace(customValueKey))
            customValueKey = PluginLog.SystemName;

        // An existing value under the key wins, so a second call, even with a different method,
        // keeps the first method and skips the update.
        if (customValues.ContainsKey(customValueKey!))
            return;

        customValues[customValueKey!] = method;
        // The whole dictionary is re-serialized through a ProcessPaymentRequest, because
        // SerializeCustomValues takes a request, and it replaces the order's CustomValuesXml.
        order.CustomValuesXml = this._paymentService.SerializeCustomValues(new ProcessPaymentRequest { CustomValues = customValues });

        await this._orderService.UpdateOrderAsync(order);
    }

    /// <summary>
    /// Cache the pending payment and save it to the customer's attributes when it matches the stored one.
    /// </summary>
    public async Task RestorePendingAsync(SwishPendingPayment pending)
    {
        // CachePendingAsync runs before any customer check, so it runs even when the lookups below
        // return early.
        await this.CachePendingAsync(pending);

        // A CustomerId of 0 or less skips the lookup and ends the method.
        var customer = pending.CustomerId > 0 ? await this._customerService.GetCustomerByIdAsync(pending.CustomerId) : null;

        if (customer is null)
            return;

        var stored = await this.GetPendingAsync(customer, pending.StoreId);

        // The ids are compared ignoring case, so a stored "ab12…" matches a pending "AB12…"; when
        // the stored payment is absent or has another id, the attribute is left as it is.
        if (stored is not null && string.Equals(stored.Id, pending.Id, StringComparison.OrdinalIgnoreCase))
            await this._genericAttributeService.SaveAttributeAsync(customer, SwishDefaults.PendingPaymentAttribute, JsonConvert.SerializeObject(pending), pending.StoreId);
    }

    #endregion
}
