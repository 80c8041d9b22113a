/*
 * Handles the server-to-server notifications Swish sends for payments and refunds. Each action
 * reads the raw request body, parses it as JSON and answers 200 OK on every path, including
 * unparsable bodies, invalid ids, a disabled payment method and caught exceptions. For a payment,
 * the posted id is matched to an order through the cached pending entry, or else through the payee
 * reference. The callback header is then compared with the identifier stored for that payment, and
 * the payment status is read again from Swish rather than taken from the posted body. A refund is
 * passed whole to the payment manager.
 */
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Logging;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SwishPayment.Controllers;

public partial class SwishPaymentController : BasePaymentController
{
    #region Methods

    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Callback()
    {
        // Declared outside the try so the debug log below can still print the body when parsing
        // fails.
        string body = null;
        SwishPaymentRequest posted = null;

        try
        {
            body = await ReadRawBodyAsync();
            if (!string.IsNullOrWhiteSpace(body))
                posted = JsonConvert.DeserializeObject<SwishPaymentRequest>(body);
        }
        catch
        {
            // Malformed JSON is swallowed here. A null posted object gives a null id, which the
            // UUID check below turns away.
            posted = null;
        }

        var id = posted?.Id?.Trim();
        var callbackIdentifier = Request.Headers[SwishDefaults.CallbackHeaderName].ToString();
        if (_showDebugInfo)
            await LogDebugAsync($"Вход callback ip={_webHelper.GetCurrentIpAddress()} headers={callbackIdentifier}{Environment.NewLine}{SwishTextHelper.MaskAliases(body)}");

        // Invalid ids still get 200 OK, so the sender gets the same response whether or not the
        // callback was used.
        if (!SwishUuid.IsValid(id))
            return Ok();

        if (!await IsPaymentMethodEnabledAsync())
            return Ok();

        try
        {
            // The pending entry cached under this id is tried first. With an entry, the order is
            // looked up by the entry's order GUID, and that lookup may find nothing while no order
            // has been placed yet.
            var entry = await _swishPaymentManager.GetCachedPendingAsync(id);
            var order = entry is null ? null : await _orderService.GetOrderByGuidAsync(entry.OrderGuid);
            // Fallback when no order was found: the payee reference is used as a custom order
            // number. The match is accepted only if that order uses this payment method and its
            // authorization transaction id equals the callback id, so a reference alone never
            // binds the callback to an order.
            if (order is null && !string.IsNullOrWhiteSpace(posted.PayeePaymentReference))
            {
                var orderByReference = await _orderService.GetOrderByCustomOrderNumberAsync(posted.PayeePaymentReference.Trim());
                if (orderByReference is not null &&
                    string.Equals(orderByReference.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(orderByReference.AuthorizationTransactionId, id, StringComparison.OrdinalIgnoreCase))
                {
                    order = orderByReference;
                }
            }
            // With neither a cached entry nor an order, there is nothing to check the payment
            // against.
            if (order is null && entry is null)
            {
                await LogDebugAsync($"OrderNotFound callback {id} paymentReference {posted.PayeePaymentReference}");
                return Ok();
            }

            // The cached entry's callback identifier takes precedence. Without an entry, the
            // order's authorization transaction code is the expected value.
            var expectedCallbackIdentifier = entry?.CallbackIdentifier ?? order?.AuthorizationTransactionCode;
            if (!string.IsNullOrWhiteSpace(expectedCallbackIdentifier))
            {
                // A header that is present but differs, compared ordinally after trimming, rejects
                // the callback. A missing header is only logged, and processing continues.
                if (!string.IsNullOrWhiteSpace(callbackIdentifier) && !string.Equals(expectedCallbackIdentifier, callbackIdentifier.Trim(), StringComparison.Ordinal))
                {
                    await _logger.WarningAsync($"Отклонен callback Swish {id}: неверный идентификатор callback с IP {_webHelper.GetCurrentIpAddress()}.");
                    return Ok();
                }
                if (string.IsNullOrWhiteSpace(callbackIdentifier))
                    await LogDebugAsync($"NoCallbackIdentifier callback {id}");
            }

            // Without a cached entry, order is non-null here because the both-null case returned
            // above. A BeforePayment pending record is therefore rebuilt from the order for the
            // status lookup.
            var pending = entry ?? new SwishPendingPayment
            {
                Id = id,
                OrderGuid = order.OrderGuid,
                StoreId = order.StoreId,
                CustomerId = order.CustomerId,
                Mode = CreateOrderMode.BeforePayment,
                CreatedOnUtc = order.CreatedOnUtc
            };

            // The status comes from Swish, not from the posted body, and a null result ends
            // processing.
            var payment = await _swishPaymentManager.GetStatusAsync(pending, bypassThrottle: true);
            if (payment is null)
                return Ok();

            // A null order here implies a non-null entry, since the both-null case has already
            // returned.
            if (order is null && entry.Mode == CreateOrderMode.BeforePayment)
                order = await _swishPaymentManager.GetNopCommerceOrderAsync(entry.OrderGuid);

            if (order is not null)
            {
                await _swishPaymentManager.CheckPaymentAsync(payment, order);
                return Ok();
            }

            // Remaining case: no order exists yet. One is placed only for an AfterPayment entry
            // whose freshly read status is paid.
            if (entry is null ||
                entry.Mode != CreateOrderMode.AfterPayment ||
                !SwishStatus.IsPaid(payment.Status))
                return Ok();

            // The customer is looked up by GUID first, then by numeric id.
            var customer = await _customerService.GetCustomerByGuidAsync(entry.CustomerGuid)
                ?? await _customerService.GetCustomerByIdAsync(entry.CustomerId);
            if (customer is null)
                return Ok();

            var customerPending = await _swishPaymentManager.GetPendingAsync(customer, entry.StoreId);
            // If the customer's current pending payment is for the same order GUID but under a
            // different Swish id, this callback is rejected and no order is placed for it.
            if (customerPending is not null &&
                customerPending.OrderGuid == entry.OrderGuid &&
                !string.Equals(customerPending.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                await _logger.ErrorAsync($"Отклонен callback Swish {id}: заказ {entry.OrderGuid} уже привязан к другой операции {customerPending.Id}.");
                return Ok();
            }

            // Falls back to the current store when the entry's store cannot be loaded.
            var store = await _storeService.GetStoreByIdAsync(entry.StoreId) ?? await _storeContext.GetCurrentStoreAsync();
            // The order is placed inside the callback request, so the work context's customer is
            // switched to the payer first.
            await _workContext.SetCurrentCustomerAsync(customer);
            // The second tuple element is ignored. A created order is then checked against the
            // payment.
            var (createdOrder, _) = await PlaceOrderAsync(entry.OrderGuid, customer, store, payment);
            if (createdOrder is not null)
                await _swishPaymentManager.CheckPaymentAsync(payment, createdOrder);
        }
        catch (NoFoundOrderException exc)
        {
            // A missing order is only logged in debug mode, and the response stays 200.
            await LogDebugAsync($"NoCreateOrderException {exc.Message}");
        }
        catch (Exception exc)
        {
            // Any other exception is logged as an error with the Swish id and then swallowed.
            await _logger.ErrorAsync($"Ошибка обработки callback Swish {id}: {exc.Message}", exc);
            await LogDebugAsync($"Исключение callback {exc.Message}");
        }

        return Ok();
    }

    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> RefundCallback()
    {
        string body = null;

        SwishRefund posted = null;

        try
        {
            body = await ReadRawBodyAsync();
            if (!string.IsNullOrWhiteSpace(body))
                posted = JsonConvert.DeserializeObject<SwishRefund>(body);
        }
        catch
        {
            posted = null;
        }

        var id = posted?.Id?.Trim();
        var callbackIdentifier = Request.Headers[SwishDefaults.CallbackHeaderName].ToString();
        if (_showDebugInfo)
            await LogDebugAsync($"Вход callback refund ip={_webHelper.GetCurrentIpAddress()} headers={callbackIdentifier}{Environment.NewLine}{SwishTextHelper.MaskAliases(body)}");

        // Same gate as the payment callback: an invalid id or a disabled method ends with 200 OK.
        if (!SwishUuid.IsValid(id))
            return Ok();

        if (!await IsPaymentMethodEnabledAsync())
            return Ok();

        try
        {
            // Matching the refund, checking the header and updating the refund all happen in the
            // payment manager. The header value is passed on untrimmed.
            await _swishPaymentManager.ProcessRefundCallbackAsync(id, posted, callbackIdentifier);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Ошибка обработки callback возврата Swish {id}: {exc.Message}", exc);
            await LogDebugAsync($"Исключение callback refund {exc.Message}");
        }

        return Ok();
    }
    #endregion
}
