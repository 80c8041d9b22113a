/*
 * Creates a Swish payment request for an order, stores it as a pending payment, and looks up
 * cached refund entries and the store settings that own a payee alias. CreatePendingPaymentAsync
 * checks the settings, amount and payer number first, then calls the Swish API. Only after the API
 * returns an id and token does it save the pending payment. It then writes the id onto the order,
 * or marks the customer's selected payment method when there is no order. GetRefundEntryAsync
 * reads JSON that refund handling stores in the static cache, and
 * GetSwishPaymentSettingsForPayeeAliasAsync scans every store's settings for a matching alias.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

public partial class SwishPaymentManager : ISwishPaymentManager
{
    #region Create pending payment

    /// <summary>
    /// Creates a Swish payment request and stores it as a pending payment
    /// </summary>
    /// <param name="settings">Swish plugin settings (the merchant whose payee alias accepts the payment)</param>
    /// <param name="amount">Order total</param>
    /// <param name="payerAlias">Customer's Swish number; <see langword="null"/> when none is given</param>
    /// <param name="orderNumber">Order number, used as Swish's <c>payeePaymentReference</c></param>
    /// <param name="orderGuid">Pending order's Guid</param>
    /// <param name="mode">How the order was created</param>
    /// <param name="storeId">Store id</param>
    /// <param name="customer">Customer</param>
    /// <param name="order">Order to link to the payment once created, or <see langword="null"/></param>
    public async Task<SwishPendingPayment> CreatePendingPaymentAsync(SwishPaymentSettings settings,
        decimal amount, string payerAlias, string orderNumber, Guid orderGuid, CreateOrderMode mode,
        int storeId, Customer customer, Order order)
    {
        // Settings are checked before the amount is touched or any request is sent.
        EnsureConfigured(settings);

        // The limits below are checked against the rounded value, which is the same value later
        // formatted into the request and stored.
        amount = RoundMoney(amount);
        if (amount < SwishDefaults.MinAmount)
            throw new SwishException("AMOUNT_TOO_SMALL", await _localizationService.GetResourceAsync("Plugins.Payments.SwishPayment.Errors.BelowMinAmount"));
        if (amount > SwishDefaults.MaxAmount)
            throw new SwishException("AMOUNT_TOO_LARGE", "Amount " + SwishTextHelper.FormatAmount(amount) + " exceeds Swish's single-order limit.");

        // A blank or whitespace-only number becomes null, so no payer alias is sent. Any other
        // value is trimmed before it is validated, which means surrounding spaces never cause a
        // validation failure.
        payerAlias = string.IsNullOrWhiteSpace(payerAlias) ? null : payerAlias.Trim();
        if (payerAlias != null && !SwishPhoneHelper.IsValid(payerAlias))
            throw new SwishException("INVALID_PAYER_ALIAS", await _localizationService.GetResourceAsync("Plugins.Payments.SwishPayment.Errors.InvalidPhoneNumber"));

        // One callback identifier is generated here and reused for the pending payment and for the
        // order's AuthorizationTransactionCode, so all three carry the same value.
        var request = new SwishCreatePaymentRequest
        {
            PayeeAlias = NormalizeDigits(settings.PayeeAlias),
            Amount = SwishTextHelper.FormatAmount(amount),
            Currency = SwishDefaults.Currency,
            CallbackUrl = GetCallbackUrl(settings),
            PayerAlias = payerAlias,
            PayeePaymentReference = SwishTextHelper.SanitizeReference(orderNumber),
            Message = BuildMessage(settings, orderNumber),
            CallbackIdentifier = SwishUuid.NewCallbackIdentifier()
        };

        // Only one retry is made. If the second call also throws, the exception leaves the method
        // and nothing is saved or linked.
        var instructionUuid = SwishUuid.NewInstructionUuid();
        string paymentRequestId;
        string paymentRequestToken;
        try
        {
            (paymentRequestId, paymentRequestToken) = await _apiClient.CreatePaymentRequestAsync(instructionUuid, request, settings);
        }
        catch (SwishException ex) when (ex.HasCode("ERROR_DUPLICATE_OPERATION"))
        {
            // The same order can only be created once per instruction uuid. If Swish says the uuid already
            // exists, retry with a fresh one.
            instructionUuid = SwishUuid.NewInstructionUuid();
            (paymentRequestId, paymentRequestToken) = await _apiClient.CreatePaymentRequestAsync(instructionUuid, request, settings);
        }

        // A single timestamp feeds both CreatedOnUtc and LastCheckedUtc. With no customer, the ids
        // fall back to 0 and Guid.Empty. Amount is stored as the formatted string sent to Swish,
        // not as the decimal.
        var now = DateTime.UtcNow;
        var pendingPayment = new SwishPendingPayment
        {
            OrderGuid = orderGuid,
            Id = paymentRequestId,
            Token = paymentRequestToken,
            CallbackIdentifier = request.CallbackIdentifier,
            PayerAlias = payerAlias,
            Amount = request.Amount,
            CreatedOnUtc = now,
            Mode = mode,
            StoreId = storeId,
            CustomerId = customer?.Id ?? 0,
            CustomerGuid = customer?.CustomerGuid ?? Guid.Empty,
            LastStatus = SwishStatus.Created,
            LastCheckedUtc = now
        };

        // The pending payment is saved before the order is touched, so it already exists even if
        // the order update or note fails afterwards.
        await SavePendingAsync(customer, pendingPayment);

        // Link the order to the payment request
        var payerMask = payerAlias == null ? "(customer's device)" : $"number {SwishPhoneHelper.Mask(payerAlias)}";
        if (order != null)
        {
            // The order is reloaded by id, and the changes are made to the freshly loaded entity
            // rather than the instance passed in.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            order.AuthorizationTransactionId = paymentRequestId;
            order.AuthorizationTransactionResult = SwishStatus.Created;
            order.AuthorizationTransactionCode = request.CallbackIdentifier;

            await _orderService.UpdateOrderAsync(order);

            await SaveOrderNoteAsync(order,
                $"Swish payment request created (id {paymentRequestId}, amount {request.Amount}, payer {payerMask}), " +
                $"valid until {pendingPayment.ExpiresOnUtc:yyyy-MM-dd HH:mm:ss} UTC.", false, false);
        }
        else if (customer != null)
        {
            // With no order yet, this plugin is recorded as the customer's selected payment method
            // for the given store.
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PluginLog.SystemName, storeId);
        }

        // The debug line includes the payment token and the full callback URL. The payer number is
        // masked.
        if (_showDebugInfo)
        {
            await LogDebugAsync(
                $"Created Swish payment request {paymentRequestId}, mode={mode}, orderGuid={orderGuid}, orderId={order?.Id}, " +
                $"amount={request.Amount}, payer={payerMask}, reference={request.PayeePaymentReference}, message={request.Message}, " +
                $"token={paymentRequestToken}, callbackUrl={request.CallbackUrl}");
        }

        return pendingPayment;
    }

    #endregion

    #region Refunds

    /// <summary>
    /// Gets the refund entry cached for the given Swish refund id
    /// </summary>
    /// <param name="refundId">Swish refund id (case-insensitive)</param>
    /// <returns>Refund entry, or <see langword="null"/> if the refund id is unknown</returns>
    public async Task<RefundEntry> GetRefundEntryAsync(string refundId)
    {
        // The key uses the upper-cased id, so "abc" and "ABC" find the same entry. A null id
        // throws here.
        var json = await _staticCacheManager.GetAsync<string>(
            ToCacheKey(SwishDefaults.RefundCacheKey, refundId.ToUpperInvariant(), SwishDefaults.PaymentCacheMinutes),
            (string)null);

        if (string.IsNullOrWhiteSpace(json))
            return null;

        // Unreadable JSON is treated the same as an unknown id and yields null.
        try
        {
            return JsonConvert.DeserializeObject<RefundEntry>(json);
        }
        catch
        {
            return null;
        }
    }

    #endregion

    #region Shared helpers

    /// <summary>
    /// Aliases are compared as digits only after NormalizeDigits. An alias that normalizes to empty
    /// returns null without loading any store. Otherwise the first store in GetAllStoresAsync order
    /// whose alias matches wins.
    /// </summary>
    public async Task<SwishPaymentSettings> GetSwishPaymentSettingsForPayeeAliasAsync(string payeeAlias)
    {
        var normalizedPayeeAlias = NormalizeDigits(payeeAlias);
        if (normalizedPayeeAlias.Length == 0)
            return null;

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            var settings = await LoadSettingsAsync(store.Id);
            var currentPayeeAlias = NormalizeDigits(settings.PayeeAlias);

            if (string.Equals(currentPayeeAlias, normalizedPayeeAlias, StringComparison.Ordinal))
                return settings;
        }

        return null;
    }

    #endregion

    /// <summary>
    /// Looks up the currency whose id is configured as the primary store currency; the refund note
    /// uses it to show the amount in that currency.
    /// </summary>
    private async Task<Currency> GetPrimaryCurrencyAsync()
    {
        return await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    }
}
