/*
 * Creates the store order for an order GUID after a Swish payment, and returns either the order
 * with an empty error list or null with the reasons. A per-GUID lock serializes callers, and the
 * order is looked up again inside the lock. The same order GUID therefore never leads to two
 * PlaceOrderAsync calls from here. Next come the cart and total checks, and then the host's order
 * placement with this plugin as the payment method. Every path that ends without an order writes
 * the errors, with the payment details, to the error log and the debug log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;

namespace MelveVo.Plugin.Payments.SwishPayment.Controllers
{
    public partial class SwishPaymentController : BasePaymentController
    {
        /// <summary>
        /// NonAction keeps this public method out of routing; ReturnHandler calls it in-process
        /// once a payment is paid.
        /// </summary>
        [NonAction]
        public async Task<(Order Order, IList<string> Errors)> PlaceOrderAsync(Guid orderGuid, Customer customer, Store store, Domain.Api.SwishPaymentRequest payment)
        {
            var errors = new List<string>();

            IDisposable orderLock = null;
            var lockTimedOut = false;
            try
            {
                // Waits up to 30000 ms (30 s) for the lock on this GUID. A TimeoutException means
                // another caller still holds it.
                orderLock = await SwishOrderLock.LockAsync(orderGuid, 30000);
            }
            catch (TimeoutException)
            {
                lockTimedOut = true;
            }

            if (lockTimedOut)
            {
                // On timeout, the other caller may already have created the order; if so it is
                // returned as a success with no errors. Otherwise the caller is told the order is
                // still in progress.
                var existingOrder = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (existingOrder != null)
                    return (existingOrder, errors);

                errors.Add(await GetResourceAsync("PaymentService.OrderInProgress"));
                return (null, errors);
            }

            using (orderLock)
            {
                // Checked again under the lock: a concurrent caller that held the lock first may
                // have placed the order in the meantime, and returning it here keeps the GUID from
                // being ordered twice.
                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (order != null)
                    return (order, errors);

                var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
                if (!cart.Any())
                    errors.Add(await GetResourceAsync("PaymentService.EmptyCart"));
                else
                {
                    // Only the total is used; a null total means the cart total could not be
                    // worked out.
                    var (cartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
                    if (!cartTotal.HasValue)
                        errors.Add(await GetResourceAsync("PaymentService.EmptyCartTotal"));
                }

                if (!errors.Any())
                    try
                    {
                        // Records this plugin as the customer's selected payment method for the
                        // store, matching the PaymentMethodSystemName the request carries.
                        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                        var request = new ProcessPaymentRequest
                        {
                            StoreId = store.Id,
                            CustomerId = customer.Id,
                            PaymentMethodSystemName = PluginLog.SystemName,
                            OrderGuid = orderGuid
                        };

                        // The session can be absent, so both session writes are guarded.
                        if (HttpContext?.Session != null)
                            await HttpContext.Session.SetAsync(SwishDefaults.SessionToken, orderGuid);

                        var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(request);
                        if (placeOrderResult.Success)
                        {
                            // The cleared session belongs to the browser making the request. It is
                            // touched only when that session's customer is the one the order is
                            // for, not when the return arrives in another customer's session.
                            if (HttpContext?.Session != null &&
                                (await _workContext.GetCurrentCustomerAsync())?.Id == customer.Id)
                                await HttpContext.Session.SetAsync<ProcessPaymentRequest>(SwishDefaults.OrderPaymentInfoSessionKey, null);

                            if (_showDebugInfo)
                                await LogDebugAsync($"[{placeOrderResult.PlacedOrder.Id}: {placeOrderResult.PlacedOrder.CustomOrderNumber}] {orderGuid} = {placeOrderResult.PlacedOrder.OrderTotal}, {payment?.Id}");

                            return (placeOrderResult.PlacedOrder, errors);
                        }

                        // The generic not-placed text comes first, followed by every error the
                        // host reported.
                        errors.Add(await GetResourceAsync("PaymentService.OrderNotPlaced"));
                        foreach (var error in placeOrderResult.Errors)
                            errors.Add(error);
                    }
                    catch (NopException exc)
                    {
                        // A NopException's own message is shown to the customer; any other
                        // exception is logged and replaced by the generic text.
                        errors.Add(exc.Message);
                    }
                    catch (Exception exc)
                    {
                        await _logger.ErrorAsync($"Orderare - {orderGuid}: {exc.Message}", exc);
                        errors.Add(await GetResourceAsync("PaymentService.OrderNotPlaced"));
                    }
            }

            // Every path that reaches here has added at least one error. The lock has already been
            // released by the using block before this logging.
            var sb = new StringBuilder();
            sb.AppendLine($"Orderdetaljer - {payment?.Id}: {payment?.Amount}, {payment?.Status}, {payment?.PaymentReference}, kund - {customer.Id}, guid - {orderGuid}.");
            foreach (var error in errors)
                sb.AppendLine($"    {error}");

            await _logger.ErrorAsync(sb.ToString());
            await LogDebugAsync(sb.ToString());

            return (null, errors);
        }
    }
}
