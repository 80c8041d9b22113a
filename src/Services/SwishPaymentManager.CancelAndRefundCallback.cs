/*
 * Cancels Swish payment requests, finds orders by GUID, serves QR images, handles refund callbacks
 * and builds note and error texts. A cancel response is written to the status cache that
 * GetStatusAsync reads and to the stored pending record. It is then passed to CheckPaymentAsync.
 * Refund callbacks find the refund entry or an order, check the callback identifier, choose store
 * settings, read the refund back from Swish and write an order note per registered status.
 * SaveOrderNoteAsync is the shared note writer and also logs notes marked as errors.
 */
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

public partial class SwishPaymentManager : ISwishPaymentManager
{
    #region Methods

    /// <inheritdoc />
    public virtual async Task<SwishPaymentRequest> CancelAsync(SwishPendingPayment pending, Order order, string reason)
    {
        // A missing pending or an id that isn't a valid Swish UUID yields null without calling
        // Swish.
        if (pending == null || !SwishUuid.IsValid(pending.Id))
            return null;

        var settings = await LoadSettingsAsync(pending.StoreId);
        var payment = await _apiClient.CancelPaymentRequestAsync(pending.Id, settings);

        // Stores the cancel response, stamped with the current time, under the key GetStatusAsync
        // reads, so a following status check can be answered from it; a null response is stored
        // too, but GetStatusAsync skips entries without a payment.
        await _staticCacheManager.SetAsync(
            ToCacheKey(SwishDefaults.StatusCacheKey, pending.Id.ToUpperInvariant(), 10),
            JsonConvert.SerializeObject(new StatusEntry { FetchedUtc = DateTime.UtcNow, Payment = payment }));

        // The null-conditional reads let a null response still record and save the check time.
        pending.LastStatus = SwishStatus.Normalize(payment?.Status);
        pending.LastErrorCode = payment?.ErrorCode;
        pending.LastCheckedUtc = DateTime.UtcNow;
        await RestorePendingAsync(pending);

        if (this._showDebugInfo)
            await this.LogAsync($"Cancelled payment request {pending.Id} for order {pending.OrderGuid}; reason={reason}; returned status {payment?.Status}.");

        if (order != null && payment != null)
        {
            if (!SwishStatus.IsPaid(payment.Status))
                await SaveOrderNoteAsync(order, $"{PluginLog.SystemName}: cancelled payment request {pending.Id} ({reason}); Swish status {SwishStatus.Normalize(payment.Status)}.");

            // Syncs the order with the response, so a request that was paid just before the cancel
            // still marks the order paid.
            await CheckPaymentAsync(payment, order);
        }

        return payment;
    }

    /// <inheritdoc />
    public virtual async Task<Order> GetNopCommerceOrderAsync(Guid orderGuid)
    {
        if (orderGuid == Guid.Empty)
            return null;

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);

        // While the order isn't found, retries up to OrderLookupRetries more times, waiting
        // OrderLookupDelayMs before each try.
        for (var i = 0; order == null && i < SwishDefaults.OrderLookupRetries; i++)
        {
            await Task.Delay(SwishDefaults.OrderLookupDelayMs);
            order = await _orderService.GetOrderByGuidAsync(orderGuid);
        }

        return order == null ? null : await _orderService.GetOrderByIdAsync(order.Id);
    }

    /// <inheritdoc />
    public virtual async Task<byte[]> GetQrCodeAsync(SwishPendingPayment pending)
    {
        if (pending == null || string.IsNullOrWhiteSpace(pending.Token))
            return null;

        // The cache key is built from the trimmed token.
        var cacheKey = ToCacheKey(SwishDefaults.QrCacheKey, pending.Token.Trim(), SwishDefaults.QrCacheMinutes);

        // The PNG bytes are cached as a Base64 string; a hit is decoded and returned without
        // calling Swish.
        var base64 = await _staticCacheManager.GetAsync<string>(cacheKey, (string)null);
        if (!string.IsNullOrWhiteSpace(base64))
            return Convert.FromBase64String(base64);

        var settings = await LoadSettingsAsync(pending.StoreId);
        var png = await _apiClient.GetQrCodeAsync(pending.Token, string.Empty, SwishDefaults.QrSize, settings);

        await _staticCacheManager.SetAsync(cacheKey, Convert.ToBase64String(png));

        return png;
    }

    #endregion

    #region Refunds

    /// <summary>
    /// Handles a refund callback: finds the refund and its order, verifies it, fetches the current refund state and adds an order note.
    /// </summary>
    /// <param name="refundId">The refund identifier.</param>
    /// <param name="posted">The refund data posted by the callback.</param>
    /// <param name="callbackIdentifier">The callback identifier sent with the callback.</param>
    public virtual async Task ProcessRefundCallbackAsync(string refundId, SwishRefund posted, string callbackIdentifier)
    {
        // Callbacks whose id isn't a valid Swish UUID are dropped without logging.
        if (!SwishUuid.IsValid(refundId))
            return;

        var entry = await GetRefundEntryAsync(refundId);

        Order order = null;
        if (entry != null && entry.OrderId > 0)
            order = await _orderService.GetOrderByIdAsync(entry.OrderId);

        // Falls back to the custom order number sent as the payer payment reference, and accepts
        // the match only when that order was placed with this payment method.
        if (order == null && !string.IsNullOrWhiteSpace(posted?.PayerPaymentReference))
        {
            var candidate = await _orderService.GetOrderByCustomOrderNumberAsync(posted.PayerPaymentReference.Trim());
            if (candidate != null && string.Equals(candidate.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
                order = candidate;
        }

        if (entry == null && order == null)
        {
            await this.LogAsync($"Refund callback {refundId} ignored: no refund entry and no order for reference {posted?.PayerPaymentReference}.");
            return;
        }

        // The identifier is enforced only when both the stored and the posted value are non-blank;
        // the posted one is trimmed and compared case-sensitively.
        if (!string.IsNullOrWhiteSpace(entry?.CallbackIdentifier) && !string.IsNullOrWhiteSpace(callbackIdentifier)
            && !string.Equals(entry.CallbackIdentifier, callbackIdentifier.Trim(), StringComparison.Ordinal))
        {
            await _logger.WarningAsync("Refund callback " + refundId + " rejected: callback identifier does not match.");
            return;
        }

        // Settings come from the order's store first, then from the store whose payee alias
        // matches the posted payer alias, then from the current store.
        SwishPaymentSettings settings = null;
        if (order != null)
            settings = await LoadSettingsAsync(order.StoreId);

        if (settings == null)
            settings = await GetSwishPaymentSettingsForPayeeAliasAsync(posted?.PayerAlias);

        if (settings == null)
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            settings = await LoadSettingsAsync(store.Id);
        }

        // The refund state is read back from Swish with these settings instead of being taken from
        // the posted body.
        var refund = await _apiClient.GetRefundAsync(refundId, settings);
        var status = SwishStatus.Normalize(refund.Status);
        var statusKey = BuildStatusKey(refund.Status, refund.ErrorCode);

        if (this._showDebugInfo)
            await this.LogAsync($"Refund callback {refundId}: status {statusKey}, order {order?.Id}, amount {refund.Amount}.");

        // Only possible when a refund entry exists but its order couldn't be loaded, since the
        // case with neither returned earlier.
        if (order == null)
        {
            await this.LogAsync($"Refund callback {refundId}: no order found for reference {refund.PayerPaymentReference}.");
            return;
        }

        // Without a stored entry, the order came from the reference lookup, so the refund must
        // also match it on both checks below.
        if (entry == null)
        {
            // The refund's original payment reference must equal the order's capture transaction
            // id, both trimmed and ignoring case; a blank capture id fails.
            var referenceMatches = !string.IsNullOrWhiteSpace(order.CaptureTransactionId)
                && string.Equals((refund.OriginalPaymentReference ?? string.Empty).Trim(), order.CaptureTransactionId.Trim(), StringComparison.OrdinalIgnoreCase);
            // The payer alias digits must equal the settings' payee alias digits; an alias with no
            // digits fails.
            var aliasMatches = NormalizeDigits(refund.PayerAlias).Length > 0 && string.Equals(NormalizeDigits(refund.PayerAlias), NormalizeDigits(settings.PayeeAlias), StringComparison.Ordinal);

            if (!referenceMatches || !aliasMatches)
            {
                await this.LogAsync($"Refund callback {refundId} does not match order {order.Id}; the callback was ignored.");
                return;
            }
        }

        // The note is written only when IsRefundCallbackStatusRegisteredAsync returns true for
        // this refund and status key; otherwise the callback ends quietly.
        if (!await IsRefundCallbackStatusRegisteredAsync(refundId, statusKey))
            return;

        var note = $"Swish refund {refundId} status {status}, amount {(refund.Amount.HasValue ? SwishTextHelper.FormatAmount(refund.Amount.Value) : "")}.";

        if (!string.IsNullOrWhiteSpace(refund.ErrorCode) || !string.IsNullOrWhiteSpace(refund.ErrorMessage))
            note += $" Error: {refund.ErrorCode} {refund.ErrorMessage} {refund.AdditionalInformation}".TrimEnd();

        if (!string.IsNullOrWhiteSpace(refund.PaymentReference))
            note = note + " Payment reference: " + refund.PaymentReference;

        // A failed refund becomes a logged error note only for a booked entry; without an entry,
        // or with an unbooked one, it falls through to the plain note.
        if (SwishRefundStatus.IsError(status) && (entry?.Booked ?? false))
        {
            await SaveOrderNoteAsync(order, note + " The refund failed.", true, false);
            return;
        }

        await SaveOrderNoteAsync(order, note + " ", false, false);
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Adds a note to the order and, for errors, writes it to the log as well.
    /// </summary>
    /// <param name="order">The order.</param>
    /// <param name="note">The note text.</param>
    /// <param name="error">Whether the note describes an error.</param>
    /// <param name="displayToCustomer">Whether the customer may see the note.</param>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        // A null order writes nothing, not even the log entry.
        if (order == null)
            return;

        // Errors are logged before the note is inserted, so the log entry exists even if inserting
        // fails.
        if (error)
            await _logger.ErrorAsync(note);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Builds refund error text from a SwishException: known codes get a localized explanation
    /// followed by the exception message, and any other or missing code yields just the message.
    /// </summary>
    private static string RefundErrorDetails(SwishException exception)
    {
        var code = exception.FirstErrorCode ?? string.Empty;
        var additional = exception.Errors.FirstOrDefault(e => !String.IsNullOrWhiteSpace(e?.AdditionalInformation))?.AdditionalInformation;

        // Upper-casing lets lowercase codes match the constants; for example, "am02" takes the
        // daily quota branch.
        switch (code.ToUpperInvariant())
        {
            case SwishErrorCodes.RequestTimeout:
                return $"  {SwishEnumerationHelper.Tr("Swish.Refund.Detail.RequestTimeout")} {exception.Message}";
            case SwishErrorCodes.DailyQuotaExceeded:
                return $"  {SwishEnumerationHelper.Tr("Swish.Refund.Detail.DailyQuotaExceeded")} {exception.Message}";
            case SwishErrorCodes.AlreadyReversed:
                return $"  {SwishEnumerationHelper.Tr("Swish.Refund.Detail.AlreadyReversed")} {exception.Message}";
            case SwishErrorCodes.InternalError:
                return $"  {SwishEnumerationHelper.Tr("Swish.Refund.Detail.InternalError")} {exception.Message}";
            case SwishErrorCodes.ValidationError:
                // Only the validation branch adds additional information, in parentheses, when any
                // error carries it.
                return $"  {SwishEnumerationHelper.Tr("Swish.Refund.Detail.ValidationError")}{(string.IsNullOrWhiteSpace(additional) ? "" : $" ({additional})")} {exception.Message}";
            case SwishErrorCodes.EndUserError:
                return $"  {SwishEnumerationHelper.Tr("Swish.Refund.Detail.EndUserError")} {exception.Message}";

            default:
                return exception.Message;
        }
    }

    #endregion
}
