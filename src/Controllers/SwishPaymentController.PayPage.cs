/*
 * Builds the Swish pay page for a customer GUID and an order GUID; the GET view and the POST retry
 * share it. It resolves the customer, turns away orders that are deleted or owned by someone else,
 * and sends orders that no longer await payment to their details page or an error view. It also
 * requires either an existing order or a pending payment for this order GUID. It then either
 * creates or reuses the payment request (on retry, or when no pending payment matches) or asks
 * Swish for the current status. Finally it renders the page with status, error and expiry details,
 * or redirects to the return URL once paid.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Models;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Logging;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SwishPayment.Controllers;

public partial class SwishPaymentController : BasePaymentController
{
    public async Task<IActionResult> StartAsync(Guid customerGuid, Guid orderGuid, bool retry = false)
    {
        // A disabled method throws instead of rendering an error view.
        if (!await IsPaymentMethodEnabledAsync())
            throw new NopException("Access.Denied");

        // differentCustomer is true when the GUID belongs to someone other than the current
        // customer. It later decides whether order and cart links are offered.
        var (customer, differentCustomer) = await GetCustomerAsync(customerGuid);
        if (customer is null)
        {
            var message = string.Format(
                await GetResourceAsync("Swish.Payment.Return.UnknownCustomer"),
                customerGuid);
            return await BuildErrorViewAsync(message, null, null);
        }

        var existingOrder = await _orderService.GetOrderByGuidAsync(orderGuid);
        // A deleted order, or one owned by another customer, gets a challenge instead of the page.
        if (existingOrder is not null &&
            (existingOrder.Deleted || existingOrder.CustomerId != customer.Id))
            return Challenge();

        var store = await _storeContext.GetCurrentStoreAsync();
        // Settings come from the order's store when there is an order, otherwise from the current
        // store.
        var storeId = existingOrder?.StoreId ?? store.Id;
        var settings = await _swishPaymentManager.LoadSettingsAsync(storeId);

        // Any payment status other than Pending means there is nothing to pay here.
        if (existingOrder is not null &&
            existingOrder.PaymentStatus != PaymentStatus.Pending)
        {
            if (IsTerminalPaid(existingOrder))
            {
                // When the page was opened for another customer, a message with the order number
                // is shown instead of redirecting to the details page.
                if (differentCustomer)
                {
                    var finalMessage = string.Format(
                        await GetResourceAsync(
                            "Plugins.MelveVo.SwishPayment.Message.PayRedirect"),
                        existingOrder.CustomOrderNumber);
                    return await BuildErrorViewAsync(finalMessage, null, null);
                }

                return RedirectToRoute("OrderDetails", new { orderId = existingOrder.Id });
            }

            // For other settled statuses, the message shows the order number and payment status
            // and links back to the order details.
            var message = string.Format(
                await GetResourceAsync(
                    "Plugins.MelveVo.SwishPayment.Message.OrderStatus"),
                existingOrder.CustomOrderNumber,
                existingOrder.PaymentStatus);
            var returnUrl = BuildOrderDetailsUrl(existingOrder.Id);
            var continueButton = await GetResourceAsync(
                "Plugins.MelveVo.SwishPayment.Message.ContinueButton");
            return await BuildErrorViewAsync(message, returnUrl, continueButton);
        }

        var pending = await _swishPaymentManager.GetPendingAsync(customer, storeId);
        var isPendingForOrder = pending != null && pending.OrderGuid == orderGuid;
        // With no order and no pending payment for this GUID there is nothing to pay, so the
        // shopper is pointed back to the cart.
        if (existingOrder is null && !isPendingForOrder)
        {
            var invalidTransactionMessage = await GetResourceAsync(
                "Plugins.MelveVo.SwishPayment.Message.InvalidTransaction");
            var returnUrl = Url.RouteUrl("ShoppingCart")!;
            var continueButton = await GetResourceAsync(
                "Plugins.MelveVo.SwishPayment.Message.ContinueButton");
            return await BuildErrorViewAsync(invalidTransactionMessage, returnUrl, continueButton);
        }

        SwishPaymentRequest? statusResponse = null;
        try
        {
            // A new or refreshed request is needed on retry, or when no pending payment belongs to
            // this order. Otherwise only the status is read.
            if (retry || !isPendingForOrder)
            {
                // The checkout is validated again only when the order does not exist yet.
                if (existingOrder is null)
                {
                    var validationErrors = await _swishPaymentManager.ValidateCheckoutAsync(customer, store);
                    if (validationErrors.Any())
                    {
                        // No cart link is offered when the page belongs to a different customer.
                        string? cartUrl = differentCustomer
                            ? null
                            : Url.RouteUrl("ShoppingCart");
                        var cartContinueButton = await GetResourceAsync(
                            "Plugins.MelveVo.SwishPayment.Message.ContinueButton");
                        return await BuildErrorViewAsync(
                            validationErrors, cartUrl, cartContinueButton);
                    }
                }

                // A retry keeps the phone number of this order's pending payment. The number is
                // dropped whenever the settings hide the phone field.
                var phoneNumber = isPendingForOrder ? pending!.PayerAlias : null;
                if (!settings.ShowPhoneNumberField)
                    phoneNumber = null;
                pending = await _swishPaymentManager.EnsurePaymentRequestAsync(customer, store, orderGuid,
                    existingOrder, phoneNumber, retry);
                // The ensured request may already report paid, in which case the shopper goes
                // straight to the return URL.
                if (SwishStatus.IsPaid(pending.LastStatus))
                    return Redirect(BuildReturnUrl(customerGuid, orderGuid));
                // A retry ends in a redirect to the pay URL instead of rendering the page from the
                // POST.
                if (retry)
                    return Redirect(BuildPayUrl(customerGuid, orderGuid));
            }
            else
            {
                // This status lookup does not bypass throttling, unlike the one in the payment
                // callback.
                statusResponse = await _swishPaymentManager.GetStatusAsync(pending!, false);
            }
        }
        catch (SwishException ex)
        {
            await _logger.ErrorAsync(
                $"Swish payment request failed for order {orderGuid}: {ex.Message}", ex, null);
            // The failure is noted on the order only when an order exists.
            if (existingOrder is not null)
                await _swishPaymentManager.SaveOrderNoteAsync(existingOrder,
                    $"Swish payment request failed: {ex.Message}", false, false);

            // The pending record is shown only when it belongs to this order.
            var payErrorModel = await PrepareModelAsync(
                customer, orderGuid, existingOrder, settings, isPendingForOrder ? pending : null);
            payErrorModel.ErrorCode = ex.FirstErrorCode;
            payErrorModel.ErrorMessage = await ParseErrorMessageAsync(ex);
            return await PaymentInfoViewAsync(payErrorModel);
        }

        // Prefers the freshly read status. After a request was created or reused, the stored last
        // status is used.
        var status = statusResponse?.Status ?? pending!.LastStatus;
        var normalizedStatus = SwishStatus.Normalize(status);
        if (SwishStatus.IsPaid(normalizedStatus))
            return Redirect(BuildReturnUrl(customerGuid, orderGuid));

        var payModel = await PrepareModelAsync(customer, orderGuid, existingOrder,
            settings, pending);
        payModel.Status = normalizedStatus;
        // Failure states get a localized message and an uncertainty flag derived from the error
        // code. The expiry check applies only to states that are not failures.
        if (SwishStatus.IsFailure(normalizedStatus))
        {
            payModel.ErrorCode = statusResponse?.ErrorCode ?? pending!.LastErrorCode;
            payModel.ErrorMessage = await ResolveResultWarningAsync(normalizedStatus, payModel.ErrorCode);
            payModel.IsUncertain = SwishStatus.IsUncertain(payModel.ErrorCode);
        }
        else if (DateTime.UtcNow > pending!.ExpiresOnUtc)
        {
            // The status is set to a resource key string here, not to a normalized status value.
            payModel.Status = "Plugins.MelveVo.SwishPayment.JournalMessage.Expired";
            payModel.ErrorMessage =
 await GetResourceAsync("Plugins.MelveVo.SwishPayment.Errors.RequestExpired");
        }

        if (_showDebugInfo)
            await LogDebugAsync(
                    $"Swish status page for customer {customerGuid}, order {orderGuid}, pending {pending!.Id}, status {payModel.Status}, eCommerce {payModel.IsECommerce}, expires in {payModel.ExpiresInSeconds}");

        return await PaymentInfoViewAsync(payModel);
    }
}
