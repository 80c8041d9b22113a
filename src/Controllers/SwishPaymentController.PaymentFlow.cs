/*
 * Drives the shopper-side flow in which the order is created after payment. The checkout form
 * posts to StartPayment, which validates the cart and first checks whether an earlier pending
 * payment is already paid. It then ensures a Swish payment request under a fresh order GUID and
 * returns the pay page URL as JSON. Pay and Retry serve the pay page through the shared builder.
 * That page polls Status, which asks Swish for the state of the pending payment, updates an
 * existing order on paid or failed states and reports expiry. Both JSON actions answer with a
 * status or error body rather than an HTTP error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using MelveVo.Plugin.Payments.SwishPayment.Models;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SwishPayment.Controllers
{
    public partial class SwishPaymentController : BasePaymentController
    {
        #region Payment flow

        /// <summary>
        /// Called by the checkout form (AJAX). Resolves the customer's pending
        /// payment — redirecting to the confirmation page when it is already paid,
        /// otherwise ensuring a payment request — and returns the pay page URL.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> StartPayment(string phoneNumber)
        {
            // Errors here are JSON bodies for the checkout script, not HTTP error codes.
            if (!await IsPaymentMethodEnabledAsync())
                return ErrorJson(await GetResourceAsync("Swish.Warn.NotAllowed"));

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();

            var settings = await _swishPaymentManager.LoadSettingsAsync(store.Id);

            // Only the AfterPayment mode uses this action; other modes are sent back to the cart.
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
                return RedirectJson(Url.RouteUrl("ShoppingCart"));

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!cart.Any())
                return RedirectJson(Url.RouteUrl("ShoppingCart"));

            var warnings = await _swishPaymentManager.ValidateCheckoutAsync(customer, store);
            if (warnings.Any())
                return ErrorJson(warnings);

            // A missing SEK currency stops the flow before any request is made.
            if (await _swishPaymentManager.GetSekCurrencyAsync() == null)
                return ErrorJson(await GetResourceAsync("Swish.Warn.NoSekCurrency"));

            // Resolve the optional number the shopper can override with.
            string payerAlias = null;
            // An entered phone number is used only when the field is shown. A number that cannot
            // be resolved to a payer alias fails the request rather than being ignored.
            if (settings.ShowPhoneNumberField && !string.IsNullOrWhiteSpace(phoneNumber))
            {
                payerAlias = await _swishPaymentManager.ResolvePayerAliasAsync(phoneNumber, customer);
                if (payerAlias == null)
                    return ErrorJson(await GetResourceAsync("Swish.Warn.InvalidPhone"));
            }

            try
            {
                // Read inside the try, so Swish errors from the check below are turned into
                // localized messages.
                var pending = await _swishPaymentManager.GetPendingAsync(customer, store.Id);

                // A live pending payment (not failed) that has NOT been turned into an
                // order yet may already be paid: confirm with Swish before starting a
                // new payment.
                if (pending != null && pending.Mode == CreateOrderMode.AfterPayment
                    && SwishUuid.IsValid(pending.Id)
                    && !SwishStatus.IsFailure(pending.LastStatus)
                    && await _orderService.GetOrderByGuidAsync(pending.OrderGuid) == null)
                {
                    SwishPaymentRequest confirmed = null;
                    try
                    {
                        // Forces a fresh lookup that bypasses throttling before deciding whether
                        // to start over.
                        confirmed = await _swishPaymentManager.GetStatusAsync(pending, true);
                    }
                    catch (SwishException exc) when (exc.IsNotFound)
                    {
                        // Unknown request ID.
                        confirmed = null;
                    }

                    // When paid, the response points to the return URL of the earlier order GUID,
                    // and no second request is created.
                    if (confirmed != null && SwishStatus.IsPaid(confirmed.Status))
                    {
                        if (_showDebugInfo)
                            await LogDebugAsync($"StartPayment: request {pending.Id} for order {pending.OrderGuid} " +
                                "is already PAID — redirecting to the confirmation page instead of starting a new payment.");

                        return RedirectJson(BuildReturnUrl(customer.CustomerGuid, pending.OrderGuid));
                    }
                }

                // Each call starts with a new order GUID, and the pay URL returned below carries
                // it.
                var orderGuid = Guid.NewGuid();

                // EnsurePaymentRequestAsync reuses a pending request if one exists,
                // otherwise creates a new one tagged with this customer's attempt.
                var payment = await _swishPaymentManager.EnsurePaymentRequestAsync(customer, store, orderGuid, null, payerAlias, false);

                if (_showDebugInfo)
                    await LogDebugAsync($"StartPayment: customer={customer.Id} orderGuid={orderGuid} " +
                        $"requestId={payment.Id} reused={(payment.IsECommerce ? "yes" : "no")}");

                return RedirectJson(BuildPayUrl(customer.CustomerGuid, orderGuid));
            }
            catch (SwishException exc)
            {
                await _logger.ErrorAsync($"StartPayment failed for customer {customer.Id}: {exc.Message}", exc);
                // Swish API errors get a localized message from the shared parser. Any other
                // exception gives the generic failure text.
                return ErrorJson(await ParseErrorMessageAsync(exc));
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"StartPayment failed for customer {customer.Id}: {exc.Message}", exc);
                return ErrorJson(await GetResourceAsync("Swish.Warn.PaymentFailed"));
            }
        }

        /// <summary>
        /// Pay page GET: shows the payment request.
        /// </summary>
        [HttpGet]
        public Task<IActionResult> Pay(Guid customerGuid, Guid orderGuid)
            => StartAsync(customerGuid, orderGuid, retry: false);

        // POST sibling of Pay, routed by name: the pay page's retry.
        [HttpPost]
        [ActionName("Pay")]
        public Task<IActionResult> Retry(Guid customerGuid, Guid orderGuid)
            => StartAsync(customerGuid, orderGuid, retry: true);

        /// <summary>
        /// JSON status endpoint polled by the pay page until the state changes.
        /// Always returns a normalised status; on the terminal states the order
        /// is updated and, when paid, a redirect target is included.
        /// </summary>
        public async Task<IActionResult> Status(Guid customerGuid, Guid orderGuid)
        {
            // Set before any return, so every poll response, including errors, is marked not to be
            // cached.
            SetNoCacheHeaders();

            // AJAX endpoint: returns 200 with an error status body rather than a bare 401.
            var model = new StatusModel { Status = SwishStatus.Error };

            // A disabled method, and below a foreign or deleted order, return the default Error
            // status with no message.
            if (!await IsPaymentMethodEnabledAsync())
                return Json(model);

            // Only the customer is used; whether it differs from the current one does not matter
            // here.
            var customer = (await GetCustomerAsync(customerGuid)).Customer;
            if (customer == null)
            {
                model.Message = string.Format(await GetResourceAsync("Swish.Warn.PaymentNotFound"), customerGuid);
                return Json(model);
            }

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            // Same ownership rule as the pay page, but answered with the Error status instead of a
            // challenge.
            if (order != null && (order.Deleted || order.CustomerId != customer.Id))
                return Json(model);

            var returnUrl = BuildReturnUrl(customerGuid, orderGuid);

            // Already paid.
            if (IsTerminalPaid(order))
            {
                model.Status = SwishStatus.Paid;
                model.RedirectUrl = returnUrl;
                return Json(model);
            }

            var store = await _storeContext.GetCurrentStoreAsync();
            // The pending payment is looked up in the order's store when there is an order.
            var pending = await _swishPaymentManager.GetPendingAsync(customer, order?.StoreId ?? store.Id);

            // The pending payment must belong to the polled order GUID. A pending payment for any
            // other GUID counts as not found.
            if (pending == null || pending.OrderGuid != orderGuid)
            {
                model.Message = await GetResourceAsync("Swish.Warn.PaymentNotFound");
                return Json(model);
            }

            // Truncated toward zero and clamped at 0: 90.7 s left gives 90.
            model.ExpiresInSeconds = (int)Math.Max(0, (pending.ExpiresOnUtc - DateTime.UtcNow).TotalSeconds);

            // Ask Swish where this payment stands.
            SwishPaymentRequest payment;
            try
            {
                // A regular, throttled lookup, unlike the forced check in StartPayment.
                payment = await _swishPaymentManager.GetStatusAsync(pending, false);
            }
            catch (Exception exc)
            {
                await LogDebugAsync($"Payment status check failed for {orderGuid}: {exc.Message}");
                // When the lookup fails, the page keeps polling with the last known status, or
                // PENDING when none was stored.
                model.Status = SwishStatus.Normalize(pending.LastStatus ?? "PENDING");
                return Json(model);
            }

            // A null response is normalized in the same way as a missing status.
            var status = SwishStatus.Normalize(payment?.Status);

            model.Status = status;
            model.ErrorCode = payment?.ErrorCode;

            if (SwishStatus.IsPaid(status))
            {
                // Without an order, only the redirect is returned.
                if (order != null)
                {
                    try { await _swishPaymentManager.CheckPaymentAsync(payment, order); }
                    catch (Exception exc)
                    {
                        // If the order update fails on a paid state, the error is logged, but the
                        // client still receives the paid status and the redirect.
                        await _logger.ErrorAsync($"Could not update order for payment {payment.Id}, order {order.Id}. {exc.Message}", exc);
                    }
                }

                model.RedirectUrl = returnUrl;
            }
            else if (SwishStatus.IsFailure(status))
            {
                model.Message = await ResolveResultWarningAsync(status, payment?.ErrorCode);
                model.Uncertain = SwishStatus.IsUncertain(payment?.ErrorCode);

                if (order != null)
                {
                    try { await _swishPaymentManager.CheckPaymentAsync(payment, order); }
                    catch (Exception exc)
                    {
                        // On failure states, an error while updating the order is only written to
                        // the debug log.
                        await LogDebugAsync($"Could not update order for payment {payment?.Id}, order {order.Id}. {exc.Message}");
                    }
                }
            }
            else if (pending.IsHardExpired)
            {
                // Only states that are neither paid nor failed become Expired, and only when the
                // pending record reports hard expiry.
                model.Status = SwishStatus.Expired;
                model.Message = await GetResourceAsync("Swish.Warn.PaymentTimedOut");
            }

            return Json(model);
        }

        #endregion
    }
}
