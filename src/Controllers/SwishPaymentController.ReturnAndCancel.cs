/*
 * Handles the customer's way back from Swish and a cancel request. Both actions resolve the
 * customer, order and pending record the same way as the checkout actions. GetCustomerAsync's
 * differentCustomer flag then decides the answer in each step: the customer's own session is
 * redirected to the pay page or the order details. Otherwise a message view is shown, and where it
 * has a link, none points at the customer's orders. ReturnHandler settles an existing order, or
 * places a new one only for a paid payment. CancelHandler asks Swish to cancel, hands a payment
 * that turns out to be paid back to ReturnHandler, and otherwise shows a cancelled view or clears
 * the pending record.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SwishPayment.Controllers
{
    /// <summary>
    /// The controller handling the return from the Swish app and order cancellation.
    /// On the return side, <see cref="ReturnHandler"/> resolves the pending payment, polls Swish for the final status,
    /// settles the order and sends the customer back to the order page or to a terminal page.
    /// </summary>
    public partial class SwishPaymentController : BasePaymentController
    {
        #region Actions

        /// <summary>
        /// Handles the return of the customer from the Swish app and checks the payment status.
        /// </summary>
        /// <param name="customerGuid">The GUID of the customer.</param>
        /// <param name="orderGuid">The GUID of the order.</param>
        /// <returns>A task that represents the asynchronous operation, containing the <see cref="IActionResult"/>.</returns>
        public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid)
        {
            // Unlike the JSON actions, a disabled plugin throws here.
            if (!await IsPaymentMethodEnabledAsync())
                throw new NopException("Swish module cannot be loaded");

            var store = await _storeContext.GetCurrentStoreAsync();
            var (customer, differentCustomer) = await GetCustomerAsync(customerGuid);
            if (customer == null)
            {
                var message = await GetResourceAsync("Swish.Payment.Return.UnknownCustomer");
                return await BuildErrorViewAsync(string.Format(message, customerGuid), null, null);
            }

            if (_showDebugInfo)
                await LogDebugAsync($"return: customerGuid={customerGuid}, orderGuid={orderGuid}, differentCustomer={differentCustomer}");

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            // A deleted order or another customer's order is answered with a challenge, not with a
            // message.
            if (order != null && (order.Deleted || order.CustomerId != customer.Id))
                return Challenge();
            // An order that is already paid needs no Swish call; only the customer's own session
            // is sent to its details.
            if (IsTerminalPaid(order))
            {
                if (differentCustomer)
                {
                    var message = await GetResourceAsync("Swish.Payment.Return.PaidAnotherSession");
                    return await BuildErrorViewAsync(string.Format(message, order.CustomOrderNumber), null, null);
                }
                return RedirectToRoute("OrderDetails", new { orderId = order.Id });
            }

            var storeId = order?.StoreId ?? store.Id;
            var pending = await _swishPaymentManager.GetPendingAsync(customer, storeId);
            // When the stored record is missing or belongs to another order, an existing order
            // whose AuthorizationTransactionId is a valid Swish id gets a record built here from
            // that id, in BeforePayment mode, for the status query. An order without such an id
            // goes to the pay page. With no order and no record there is nothing to check, and the
            // view links to the home page.
            if (pending == null || pending.OrderGuid != orderGuid)
            {
                if (order != null && SwishUuid.IsValid(order.AuthorizationTransactionId))
                {
                    pending = new SwishPendingPayment
                    {
                        OrderGuid = orderGuid,
                        Id = order.AuthorizationTransactionId,
                        StoreId = order.StoreId,
                        CustomerId = customer.Id,
                        CustomerGuid = customer.CustomerGuid,
                        Mode = CreateOrderMode.BeforePayment,
                        CreatedOnUtc = order.CreatedOnUtc
                    };
                }
                else if (order != null)
                {
                    return Redirect(BuildPayUrl(customerGuid, orderGuid));
                }
                else
                {
                    var message = await GetResourceAsync("Swish.Payment.Return.NoPending");
                    var targetUrl = Url.RouteUrl("Homepage");
                    var details = await GetResourceAsync("Swish.Payment.Terminal.Details");
                    return await BuildErrorViewAsync(message, targetUrl, details);
                }
            }

            SwishPaymentRequest payment;
            try
            {
                // One query, then while the status is still "created", a wait of ReturnPollDelayMs
                // and another query, at most ReturnPollAttempts more times. If ReturnPollAttempts
                // were 3, that is up to four queries and three waits. A null payment ends the
                // loop.
                payment = await _swishPaymentManager.GetStatusAsync(pending, bypassThrottle: true);
                for (var attempt = 0; payment != null && SwishStatus.IsCreated(payment.Status) && attempt < SwishDefaults.ReturnPollAttempts; attempt++)
                {
                    await Task.Delay(SwishDefaults.ReturnPollDelayMs);
                    payment = await _swishPaymentManager.GetStatusAsync(pending, bypassThrottle: true);
                }
            }
            catch (SwishException ex)
            {
                // A failed status query sends the customer's own session back to the pay page;
                // another session gets the parsed error text instead.
                await _logger.ErrorAsync($"Swish return: could not query the status of {pending.Id}: {ex.Message}", ex);
                if (differentCustomer)
                {
                    var message = await ParseErrorMessageAsync(ex);
                    return await BuildErrorViewAsync(message, null, null);
                }
                return Redirect(BuildPayUrl(customerGuid, orderGuid));
            }

            // Normalize receives a null status when Swish returned no payment.
            var status = SwishStatus.Normalize(payment?.Status);
            if (_showDebugInfo)
                await LogDebugAsync($"return: payment={payment?.Id}, status={status}, order={order?.Id}");

            if (order != null)
            {
                try
                {
                    // Settlement runs for an existing order whatever the status, and payment may
                    // be null here. A failure shows the not-settled view, linking to the order
                    // details for the customer's own session only.
                    await _swishPaymentManager.CheckPaymentAsync(payment, order);
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync($"Swish return: order {payment?.Id} could not be settled for order {order.Id}: {ex.Message}", ex);
                    var message = await GetResourceAsync("Swish.Payment.Return.NotSettled");
                    var targetUrl = differentCustomer ? null : BuildOrderDetailsUrl(order.Id);
                    var details = await GetResourceAsync("Swish.Payment.Return.PendingSettlement.Details");
                    return await BuildErrorViewAsync(message, targetUrl, details);
                }

                if (SwishStatus.IsPaid(status))
                {
                    if (differentCustomer)
                    {
                        var message = await GetResourceAsync("Swish.Payment.Return.PaidAnotherSession");
                        return await BuildErrorViewAsync(string.Format(message, order.CustomOrderNumber), null, null);
                    }
                    return RedirectToRoute("OrderDetails", new { orderId = order.Id });
                }

                // An unpaid existing order: another session sees the failure warning for the
                // status and error code, or the still-pending text. The customer's own session
                // goes back to the pay page.
                if (differentCustomer)
                {
                    var message = SwishStatus.IsFailure(status)
                        ? await ResolveResultWarningAsync(status, payment?.ErrorCode)
                        : await GetResourceAsync("Swish.Payment.Return.StillPending");
                    return await BuildErrorViewAsync(message, null, null);
                }
                return Redirect(BuildPayUrl(customerGuid, orderGuid));
            }

            // With no order yet, only a paid payment creates one; anything else goes back as in
            // the existing-order case.
            if (!SwishStatus.IsPaid(status))
            {
                if (differentCustomer)
                {
                    var message = SwishStatus.IsFailure(status)
                        ? await ResolveResultWarningAsync(status, payment?.ErrorCode)
                        : await GetResourceAsync("Swish.Payment.Return.StillPending");
                    return await BuildErrorViewAsync(message, null, null);
                }
                return Redirect(BuildPayUrl(customerGuid, orderGuid));
            }

            // The order goes into the store stored on the pending record; if that store id no
            // longer resolves, the current store is used.
            var orderStore = await _storeService.GetStoreByIdAsync(pending.StoreId) ?? store;
            // PlaceOrderAsync also returns an order that already exists for this GUID, so a
            // repeated return reuses it rather than making a second one.
            var (createdOrder, errors) = await PlaceOrderAsync(orderGuid, customer, orderStore, payment);
            if (createdOrder == null)
            {
                var targetUrl = differentCustomer ? null : Url.RouteUrl("Homepage");
                var details = await GetResourceAsync("Swish.Payment.Terminal.Details");
                return await BuildErrorViewAsync(errors, targetUrl, details);
            }

            try
            {
                // A settlement failure on the new order is only logged; the payment is paid and
                // the order exists, so the customer still goes to it.
                await _swishPaymentManager.CheckPaymentAsync(payment, createdOrder);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"Swish return: order {payment.Id} could not be settled for the new order {createdOrder.Id}: {ex.Message}", ex);
            }

            if (differentCustomer)
            {
                var message = await GetResourceAsync("Swish.Payment.Return.PaidAnotherSession");
                return await BuildErrorViewAsync(string.Format(message, createdOrder.CustomOrderNumber), null, null);
            }
            return RedirectToRoute("OrderDetails", new { orderId = createdOrder.Id });
        }

        /// <summary>
        /// Cancels a pending request on the Swish side and returns the customer to the order or home page.
        /// </summary>
        /// <param name="customerGuid">The GUID of the customer.</param>
        /// <param name="orderGuid">The GUID of the order.</param>
        /// <returns>A task that represents the asynchronous operation, containing the <see cref="IActionResult"/>.</returns>
        [HttpPost]
        public async Task<IActionResult> CancelHandler(Guid customerGuid, Guid orderGuid)
        {
            if (!await IsPaymentMethodEnabledAsync())
                throw new NopException("Swish module cannot be loaded");

            var store = await _storeContext.GetCurrentStoreAsync();
            var (customer, differentCustomer) = await GetCustomerAsync(customerGuid);
            // An unknown customer is sent home with no message.
            if (customer == null)
                return RedirectToRoute("Homepage");

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            if (order != null && (order.Deleted || order.CustomerId != customer.Id))
                return Challenge();

            var storeId = order?.StoreId ?? store.Id;
            var pending = await _swishPaymentManager.GetPendingAsync(customer, storeId);
            if (_showDebugInfo)
                await LogDebugAsync($"cancel: customerGuid={customerGuid}, orderGuid={orderGuid}, order={order?.Id}, pending={pending?.Id}");

            SwishPaymentRequest payment = null;
            // A cancel is sent only when the stored record is for this order GUID; otherwise
            // payment stays null and only the branches below run.
            if (pending != null && pending.OrderGuid == orderGuid)
            {
                try
                {
                    payment = await _swishPaymentManager.CancelAsync(pending, order, SwishDefaults.CancelMessage);
                }
                catch (Exception ex)
                {
                    await _logger.WarningAsync($"Swish cancel: the cancellation request for {pending.Id} could not be completed: {ex.Message}", ex);
                    // When the cancel call fails and no order exists, ReturnHandler is asked to
                    // check the status, since it can still place the order if the payment went
                    // through. With an order, the code falls through to the cancelled view.
                    if (order == null)
                        return Redirect(BuildReturnUrl(customerGuid, orderGuid));
                }
            }

            // The cancel reply can show that the payment was already paid; ReturnHandler then
            // settles or places the order.
            if (payment != null && SwishStatus.IsPaid(payment.Status))
                return Redirect(BuildReturnUrl(customerGuid, orderGuid));

            // With an existing order, the cancelled view links to its details only for the
            // customer's own session; this branch leaves the pending record in place.
            if (order != null)
            {
                var message = await GetResourceAsync("Swish.Payment.Cancel.Cancelled");
                var targetUrl = differentCustomer ? null : BuildOrderDetailsUrl(order.Id);
                var details = await GetResourceAsync("Swish.Payment.Cancel.Cancelled.Details");
                return await BuildErrorViewAsync(message, targetUrl, details);
            }

            // With no order, the pending record for this GUID is cleared before the customer is
            // sent home with a warning.
            await _swishPaymentManager.ClearPendingAsync(customer, storeId, orderGuid);
            var status = await GetResourceAsync("Swish.Payment.Cancel.Cancelled");
            _notificationService.WarningNotification(status, true);
            return RedirectToRoute("Homepage");
        }

        #endregion
    }
}
