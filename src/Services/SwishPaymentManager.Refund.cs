/*
 * Refunds a Swish-paid order by sending a refund request, then polling Swish for the outcome
 * within a fixed wait. It first requires a Swish payment reference on the order and a refund
 * amount, converted to SEK, that is at least the Swish minimum. The refund entry is cached under
 * the returned location before polling, then saved again with Booked set once the outcome is not
 * an error. The refund status is also registered through IsRefundCallbackStatusRegisteredAsync. A
 * refund that is still pending at the deadline is reported as successful, and its order note says
 * background jobs will update it.
 */
using System.Text;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Security;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

/// <summary>
/// Manages the flow of the Swish Payment plugin, including polling for
/// payment requests, processing refunds, and handling order notes.
/// </summary>
public partial class SwishPaymentManager : ISwishPaymentManager
{
    /// <summary>
    /// Processes a refund for a Swish payment by validating settings, placing a refund request, polling the status
    /// until success or error, and updating order notes and booking records; returns a result indicating success or
    /// errors.
    /// </summary>
    /// <param name="refundPaymentRequest">The refund request containing the original capture transaction id of a successful Swish payment request and the
    /// amount to refund.</param>
    /// <returns>A task that resolves to a RefundPaymentResult indicating the outcome of the refund operation.</returns>
    public Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return RefundAsyncCore(refundPaymentRequest);
        async Task<RefundPaymentResult> RefundAsyncCore(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();
            //get this payment's order
            var order = refundPaymentRequest.Order;

            var settings = await LoadSettingsAsync(order.StoreId);
            // Without a value that passes as a Swish payment reference, the method returns an
            // error before any amount conversion or API call.
            if (!SwishUuid.IsPaymentReference(order.CaptureTransactionId))
            {
                result.AddError("Refund requires the original Swish payment request id on the order.");
                return result;
            }

            try
            {
                // The refund amount is converted to SEK using the order. That converted value, not
                // AmountToRefund, is checked against the minimum and sent to Swish.
                var refundAmount = await OrderAmountInSekAsync(refundPaymentRequest.AmountToRefund, order);
                if (refundAmount < SwishDefaults.MinAmount)
                {
                    result.AddError($"Swish supports the minimum amount {SwishTextHelper.FormatAmount(SwishDefaults.MinAmount)} SEK per transaction");
                    return result;
                }

                // The configuration check runs after the amount check, so a too-small amount
                // reports that error even when settings are incomplete.
                EnsureConfigured(settings);

                // The merchant pays the refund, so the merchant's own payee alias is sent as
                // PayerAlias. The order's custom number is sanitized into the payer reference and
                // message.
                var refundRequest = new SwishCreateRefundRequest
                {
                    OriginalPaymentReference = order.CaptureTransactionId.Trim(),
                    CallbackUrl = GetRefundCallbackUrl(settings),
                    PayerAlias = NormalizeDigits(settings.PayeeAlias),
                    Amount = SwishTextHelper.FormatAmount(refundAmount),
                    Currency = SwishDefaults.Currency,
                    PayerPaymentReference = SwishTextHelper.SanitizeReference(order.CustomOrderNumber),
                    Message = SwishTextHelper.SanitizeMessage($"Refund order {order.CustomOrderNumber}"),
                    CallbackIdentifier = SwishUuid.NewCallbackIdentifier()
                };

                // On PayeePaymentReferenceInvalid, the same request is sent once more with a new
                // instruction uuid. A second failure falls through to the SwishException handler
                // below.
                var instructionUuid = SwishUuid.NewInstructionUuid();
                string location;
                try
                {
                    location = await _apiClient.CreateRefundAsync(instructionUuid, refundRequest, settings);
                }
                catch (SwishException ex) when (ex.HasCode(SwishErrorCodes.PayeePaymentReferenceInvalid))
                {
                    instructionUuid = SwishUuid.NewInstructionUuid();
                    location = await _apiClient.CreateRefundAsync(instructionUuid, refundRequest, settings);
                }

                var refundEntry = new RefundEntry
                {
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    CallbackIdentifier = refundRequest.CallbackIdentifier
                };
                // The entry is cached before polling, with Booked still false, so it exists even
                // if polling never sees a final status.
                await SaveRefundEntryAsync(location, refundEntry);

                SwishRefund refund = null;
                string pollError = null;
                var start = DateTime.UtcNow;
                var deadline = start.AddSeconds(SwishDefaults.RefundWaitSeconds);
                // Each pass waits first and then fetches, so the first fetch happens after one
                // delay. A failed fetch records its message and tries again. A successful fetch
                // clears that message and keeps the last refund seen. The loop ends on a success
                // or error status, or at the deadline.
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        await Task.Delay(SwishDefaults.RefundPollDelayMs);
                        refund = await _apiClient.GetRefundAsync(location, settings);
                        pollError = null;
                    }
                    catch (SwishException ex)
                    {
                        pollError = ex.Message;
                        continue;
                    }

                    if (SwishRefundStatus.IsSuccess(refund.Status))
                        break;
                    if (SwishRefundStatus.IsError(refund.Status))
                        break;
                }

                var normalized = SwishStatus.Normalize(refund?.Status);
                if (_showDebugInfo)
                    await LogAsync($"Refund {order.Id} {location} {refundRequest.Amount} {normalized} {refund?.ErrorCode}");

                // On an error status, the status key including the error code is registered, the
                // error is written to the order note and returned, and the cached entry stays
                // unbooked.
                if (SwishRefundStatus.IsError(normalized))
                {
                    await IsRefundCallbackStatusRegisteredAsync(location, BuildStatusKey(normalized, refund.ErrorCode));

                    var refundError = $"Swish refund [{location}] {refund.ErrorCode}: {refund.ErrorMessage} {refund.AdditionalInformation}".TrimEnd();
                    await SaveOrderNoteAsync(order, refundError);
                    result.AddError(refundError);
                    return result;
                }

                // The partial flag picks PartiallyRefunded, but a refund that brings the refunded
                // total exactly to the order total wins. For example, a total of 100 with 60
                // already refunded and 40 now gives 100 == 60 + 40, so the status is Refunded.
                result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;
                if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                    result.NewPaymentStatus = PaymentStatus.Refunded;

                // Booked is set for any non-error outcome, including one that was still pending
                // when the wait ran out.
                refundEntry.Booked = true;
                await SaveRefundEntryAsync(location, refundEntry);

                var note = new StringBuilder();
                note.Append($"Swish refund [{location}] {refundRequest.Amount} SEK — {(string.IsNullOrEmpty(normalized) ? "pending" : normalized)}");
                if (!string.IsNullOrWhiteSpace(refund?.PaymentReference))
                    note.Append($" Reference: {refund.PaymentReference}");
                note.Append('.');
                // This branch covers a refund that has no final status yet. The result still
                // carries the refunded status set above.
                if (!SwishRefundStatus.IsSuccess(normalized))
                    note.Append(" Background jobs will update the note when Swish confirms.");
                // A poll error is only shown when no fetch ever succeeded. After at least one
                // success, the last fetched refund speaks for the outcome.
                if (refund == null && !string.IsNullOrWhiteSpace(pollError))
                    note.Append($" Poll: {pollError}");
                // When neither the customer currency nor the primary currency is SEK, the original
                // amount in the primary currency is appended next to the SEK amount.
                if (!SwishStatus.Is(order.CustomerCurrencyCode, SwishDefaults.Currency))
                {
                    var primaryCurrency = await GetPrimaryCurrencyAsync();
                    if (primaryCurrency != null && !SwishStatus.Is(primaryCurrency.CurrencyCode, SwishDefaults.Currency))
                        note.Append($" {refundPaymentRequest.AmountToRefund:0.00} {primaryCurrency.CurrencyCode}.");
                }

                // Recording the status reached here lets a later callback carrying the same status
                // be seen as already stored.
                await IsRefundCallbackStatusRegisteredAsync(location, normalized);

                await SaveOrderNoteAsync(order, note.ToString());
            }
            catch (SwishException ex)
            {
                if (_showDebugInfo)
                    await LogAsync($"Refund error {order.Id} {ex.Message}");
                // Swish errors are formatted by RefundErrorDetails. Any other exception below
                // reports its inner exception's message when there is one.
                result.AddError(RefundErrorDetails(ex));
            }
            catch (Exception ex)
            {
                if (_showDebugInfo)
                    await LogAsync($"Refund error {order.Id} {ex.Message}");
                result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }

            return result;
        }
    }
}
