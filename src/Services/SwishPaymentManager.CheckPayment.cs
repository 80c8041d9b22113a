/*
 * Brings an order in line with a Swish payment result while holding a per-order lock. The order is
 * reloaded and must use this payment method. A payment id is attached only once that payment is
 * paid, and payments whose id differs from the attached one are ignored. Each change of status key
 * is saved and noted once. A paid result validates the amount, records the capture, marks the
 * order paid through nopCommerce and clears the customer's pending request.
 */
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using System.Text;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

/// <summary>
/// Provides SwishPaymentManager operations.
/// </summary>
public partial class SwishPaymentManager : ISwishPaymentManager
{
    /// <summary>
    /// Synchronizes a Swish payment result with its order.
    /// </summary>
    public async Task CheckPaymentAsync(SwishPaymentRequest payment, Order order)
    {
        // Null inputs or a payment id that isn't a valid Swish UUID are ignored.
        if (payment == null || order == null || !SwishUuid.IsValid(payment.Id))
            return;

        // Serializes syncs for the same order GUID; the using declaration releases the lock when
        // the method returns or throws.
        using var lockHandle = await SwishOrderLock.LockAsync(order.OrderGuid, 30000);

        // Reloaded under the lock, so the checks below see the stored state rather than the
        // caller's copy.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        if (order == null || order.Deleted)
            return;

        // Orders that use another payment method are left alone.
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return;

        var normalizedStatus = SwishStatus.Normalize(payment.Status);
        var transactionResult = BuildStatusKey(payment.Status, payment.ErrorCode);

        // Ignore duplicate/stale Swish payment IDs.
        if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionId) && !string.Equals(order.AuthorizationTransactionId, payment.Id, StringComparison.OrdinalIgnoreCase))
        {
            if (_showDebugInfo)
                await LogDebugAsync($"[Swish Sync] Ignored Swish payment {payment.Id} with status {transactionResult} for order {order.Id}. Order already has authorization transaction {order.AuthorizationTransactionId}.");

            // A stale id that is paid gets one error note, found again by its marker text, so
            // repeated syncs add no more.
            if (SwishStatus.IsPaid(normalizedStatus))
            {
                var noteMarker = $"Swish synchronized payment {payment.Id} as authorization transaction";
                var orderNotes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);

                if (!orderNotes.Any(x => x.Note.Contains(noteMarker, StringComparison.OrdinalIgnoreCase)))
                    await SaveOrderNoteAsync(order, $"{noteMarker} because order authorization comparison failed: {payment.Amount}, reference: {payment.PaymentReference}, existing authorization transaction: {order.AuthorizationTransactionId}.", true, false);
            }

            return;
        }

        var orderChanged = false;

        // If order authorization is empty, try pending cache to resolve callback code
        if (string.IsNullOrWhiteSpace(order.AuthorizationTransactionId))
        {
            // Do not attach
            if (!SwishStatus.IsPaid(normalizedStatus))
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"[Swish Sync] Ignored Swish payment {payment.Id} with status {transactionResult} for order {order.Id}. Order has no authorization transaction (pending flag). Waiting for success status (PAID).");

                return;
            }

            // Stored upper-cased; the id comparison above ignores case, so later syncs for the
            // same payment still match.
            order.AuthorizationTransactionId = payment.Id.ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(order.AuthorizationTransactionCode))
            {
                // The callback identifier from the cached pending request fills the code only when
                // none is set; a missing pending leaves it null.
                var pending = await GetCachedPendingAsync(payment.Id);

                order.AuthorizationTransactionCode = pending?.CallbackIdentifier;
            }

            orderChanged = true;
        }

        var oldResult = order.AuthorizationTransactionResult ?? string.Empty;
        // A difference only in letter case doesn't count as a change; for example, "paid" against
        // "PAID" keeps the old value.
        var resultChanged = !string.Equals(oldResult, transactionResult, StringComparison.OrdinalIgnoreCase);

        if (resultChanged)
        {
            order.AuthorizationTransactionResult = transactionResult;
            orderChanged = true;
        }

        // Attaching the id and changing the result are saved in a single update.
        if (orderChanged)
            await _orderService.UpdateOrderAsync(order);

        if (_showDebugInfo)
            await LogDebugAsync($"[Swish Sync] Order {order.Id} authorization transaction updated. PaymentStatus: {order.PaymentStatus}, PaymentId: {payment.Id}, Transaction result: {transactionResult}, Previous transaction result: {oldResult}");

        // The sync note is written only for a changed result, so syncs that repeat the same status
        // add no notes.
        if (resultChanged)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"Swish synchronized payment {payment.Id} with status {normalizedStatus}");
            sb.AppendLine($"Payment amount: {(payment.Amount.HasValue ? SwishTextHelper.FormatAmount(payment.Amount.Value) : "")} {payment.Currency}. Payer: {SwishPhoneHelper.Mask(payment.PayerAlias)}. Created: {payment.DateCreated:O}, paid: {payment.DatePaid:O}");

            if (!string.IsNullOrWhiteSpace(payment.ErrorCode) || !string.IsNullOrWhiteSpace(payment.ErrorMessage))
                sb.AppendLine($"Error: {payment.ErrorCode}: {payment.ErrorMessage}: {payment.AdditionalInformation}".TrimEnd());

            if (!string.IsNullOrWhiteSpace(payment.PaymentReference))
                sb.AppendLine($"Swish reference: {payment.PaymentReference}");

            await SaveOrderNoteAsync(order, sb.ToString(), false, false);

            // An error status with an uncertain error code adds a caution note and a warning log
            // entry.
            if (SwishStatus.Is(normalizedStatus, SwishStatus.Error) && SwishStatus.IsUncertain(payment.ErrorCode))
            {
                var caution = $"Swish returned uncertain error code and the order was automatically flagged as unpaid until manually resolved. Swish payment: {payment.Id}.";

                await SaveOrderNoteAsync(order, caution, false, false);

                await _logger.WarningAsync($"Swish marked order {order.Id} as unpaid due to manual resolution. Note: {caution}");
            }
        }

        // Automatically mark order as paid
        if (SwishStatus.IsPaid(normalizedStatus))
        {
            // Reloaded after the update above, so CanMarkOrderAsPaid sees the current payment
            // status.
            order = await _orderService.GetOrderByIdAsync(order.Id);

            if (_orderProcessingService.CanMarkOrderAsPaid(order))
            {
                // A mismatched amount throws here, before the capture fields are set or the order
                // is marked paid; the exception leaves the method and the lock is released.
                await ValidateAmountAsync(payment, order);

                order.CaptureTransactionId = payment.PaymentReference;
                order.CaptureTransactionResult = $"Status: Completed {payment.DatePaid:O}".TrimEnd();

                await _orderService.UpdateOrderAsync(order);

                await _orderProcessingService.MarkOrderAsPaidAsync(order);
            }

            // Runs for every paid result, including when the order couldn't be marked paid, for
            // example an order that is already paid.
            await MarkOrderPaidAsync(order, SwishDefaults.PayByValue);

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

            await ClearPendingAsync(customer, order.StoreId, order.OrderGuid);
        }
    }
}
