/*
 * Checks a Swish payment amount against the order total converted to SEK. There are three
 * outcomes: silent acceptance, acceptance with a logged order note, or a manual-review note
 * followed by a NopException that stops the caller.
 */
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

public partial class SwishPaymentManager : ISwishPaymentManager
{
    public async Task ValidateAmountAsync(SwishPaymentRequest payment, Order order)
    {
        // Without an amount from Swish there is nothing to compare, so the payment passes.
        if (!payment.Amount.HasValue)
            return;

        var orderTotalInSek = await OrderTotalInSekAsync(order);
        var paymentAmount = payment.Amount.Value;
        // A missing currency counts as SEK; any other currency always fails, because both
        // tolerance checks below require SEK.
        var sekPaidInSwish = string.IsNullOrWhiteSpace(payment.Currency) || SwishStatus.Is(payment.Currency!, SwishDefaults.Currency);
        var amountDifference = Math.Abs(paymentAmount - orderTotalInSek);

        if (_showDebugInfo)
            await LogAsync(
                $"Swish amount validation for order {order.Id}: order total {order.OrderTotal}, customer currency {order.CustomerCurrencyCode}, currency rate {order.CurrencyRate}, order total in SEK {orderTotalInSek}, Swish amount {paymentAmount} {payment.Currency}");

        // Rounding-level differences pass silently; for example, 100.004 paid against 100.00 gives
        // 0.004.
        if (sekPaidInSwish && amountDifference < 0.005m)
            return;

        // A difference from 0.005 up to just under 0.01 still passes but leaves an error note,
        // which SaveOrderNoteAsync also logs.
        if (sekPaidInSwish && amountDifference < 0.01m)
        {
            await SaveOrderNoteAsync(
                order,
                $"Swish amount {SwishTextHelper.FormatAmount(paymentAmount)} SEK matches order total {SwishTextHelper.FormatAmount(orderTotalInSek)} SEK for order {order.Id} within rounding tolerance",
                true,
                false);
            return;
        }

        var note =
            $"Swish amount {SwishTextHelper.FormatAmount(paymentAmount)} {payment.Currency} records {SwishTextHelper.FormatAmount(orderTotalInSek)} SEK for order {order.Id}, Swish Payment Id: {payment.Id}. Manual review is required.";

        // The exact note text is matched, so repeated checks add the note once, yet the exception
        // is thrown every time.
        var swishNotesForOrder = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);
        var containsRelatedNotes = swishNotesForOrder.Any(n => n.Note == note);
        if (!containsRelatedNotes)
            await SaveOrderNoteAsync(order, note, true, false);

        throw new NopException(note);
    }
}
