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
        if (!await HasAccessAsync())
            throw new NopException("Access.Denied");

        var (customer, hasEStashIdentity) = await EnsureCustomerAsync(customerGuid);
        if (customer is null)
        {
            var message = string.Format(
                await GetResourceAsync("Plugins.MelveVo.SwishPayment.Message.PayRedirect"),
                customerGuid);
            return await IdentityViewAsync(message, null, null);
        }

        var existingOrder = await _orderService.GetOrderByGuidAsync(orderGuid);
        if (existingOrder is not null &&
            (existingOrder.Deleted || existingOrder.CustomerId != customer.Id))
            return Challenge();

        var store = await _storeContext.GetCurrentStoreAsync();
        var storeId = existingOrder?.StoreId ?? store.Id;
        var settings = await _swishPaymentService.LoadSettingsAsync(storeId);

        if (existingOrder is not null &&
            existingOrder.PaymentStatus != PaymentStatus.Pending)
        {
            if (IsFinalOrderStatus(existingOrder))
            {
                if (hasEStashIdentity)
                {
                    var finalMessage = string.Format(
                        await GetResourceAsync(
                            "Plugins.MelveVo.SwishPayment.Message.PayRedirect"),
                        existingOrder.CustomOrderNumber);
                    return await IdentityViewAsync(finalMessage, null, null);
                }

                return RedirectToRoute("OrderDetails", new { orderId = existingOrder.Id });
            }

            var message = string.Format(
                await GetResourceAsync(
                    "Plugins.MelveVo.SwishPayment.Message.OrderStatus"),
                existingOrder.CustomOrderNumber,
                existingOrder.PaymentStatus);
            var returnUrl = GetOrderDetailsUrl(existingOrder.Id);
            var continueButton = await GetResourceAsync(
                "Plugins.MelveVo.SwishPayment.Message.ContinueButton");
            return await IdentityViewAsync(message, returnUrl, continueButton);
        }

        var pending = await _swishPaymentService.GetPendingAsync(customer, storeId);
        var isPendingForOrder = pending != null && pending.OrderGuid == orderGuid;
        if (existingOrder is null && !isPendingForOrder)
        {
            var journalMessage = await GetResourceAsync(
                "Plugins.MelveVo.SwishPayment.Message.InvalidTransaction");
            var returnUrl = Url.RouteUrl("ShoppingCart")!;
            var continueButton = await GetResourceAsync(
                "Plugins.MelveVo.SwishPayment.Message.ContinueButton");
            return await IdentityViewAsync(journalMessage, returnUrl, continueButton);
        }

        SwishPaymentRequest? statusResponse = null;
        try
        {
            if (retry || !isPendingForOrder)
            {
                if (existingOrder is null)
                {
                    var validationErrors = await _swishPaymentService.ValidateCheckoutAsync(customer, store);
                    if (validationErrors.Any())
                    {
                        string? cartUrl = hasEStashIdentity
                            ? null
                            : Url.RouteUrl("ShoppingCart");
                        var cartContinueButton = await GetResourceAsync(
                            "Plugins.MelveVo.SwishPayment.Message.ContinueButton");
                        return await ValidationErrorsViewAsync(
                            validationErrors, cartUrl, cartContinueButton);
                    }
                }

                var phoneNumber = isPendingForOrder ? pending!.PayerAlias : null;
                if (!settings.ShowPhoneNumberField)
                    phoneNumber = null;
                pending = await _swishPaymentService.EnsurePaymentRequestAsync(customer, store, orderGuid,
                    existingOrder, phoneNumber, retry);
                if (SwishStatus.IsPaid(pending.LastStatus))
                    return Redirect(GetCompletedUrl(customerGuid, orderGuid));
                if (retry)
                    return Redirect(GetStatusUrl(customerGuid, orderGuid));
            }
            else
            {
                statusResponse = await _swishPaymentService.GetStatusAsync(pending!, false);
            }
        }
        catch (SwishException ex)
        {
            await _logger.ErrorAsync(
                $"Swish payment request failed for order {orderGuid}: {ex.Message}", ex, null);
            if (existingOrder is not null)
                await _swishPaymentService.SaveOrderNoteAsync(existingOrder,
                    $"Swish payment request failed: {ex.Message}", false, false);

            var payErrorModel = await PreparePayModelAsync(
                customer, orderGuid, existingOrder, isPendingForOrder ? pending : null, settings);
            payErrorModel.ErrorCode = ex.FirstErrorCode;
            payErrorModel.ErrorMessage = await GetErrorMessageAsync(ex);
            return await PayAsync(payErrorModel);
        }

        var status = statusResponse?.Status ?? pending!.LastStatus;
        var normalizedStatus = SwishStatus.Normalize(status);
        if (SwishStatus.IsPaid(normalizedStatus))
            return Redirect(GetCompletedUrl(customerGuid, orderGuid));

        var payModel = await PreparePayModelAsync(customer, orderGuid, existingOrder,
            pending, settings);
        payModel.Status = normalizedStatus;
        if (SwishStatus.IsFailure(normalizedStatus))
        {
            payModel.ErrorCode = statusResponse?.ErrorCode ?? pending!.LastErrorCode;
            payModel.ErrorMessage = await GetStatusErrorMessageAsync(normalizedStatus, payModel.ErrorCode);
            payModel.IsUncertain = SwishStatus.IsUncertain(payModel.ErrorCode);
        }
        else if (DateTime.UtcNow > pending!.ExpiresOnUtc)
        {
            payModel.Status = "Plugins.MelveVo.SwishPayment.JournalMessage.Expired";
            payModel.ErrorMessage =
 await GetResourceAsync("Plugins.MelveVo.SwishPayment.Errors.RequestExpired");
        }

        if (_debugLoggingEnabled)
            await LogDebugAsync(
                    $"Swish status page for customer {customerGuid}, order {orderGuid}, pending {pending!.Id}, status {payModel.Status}, eCommerce {payModel.IsECommerce}, expires in {payModel.ExpiresInSeconds}");

        return await PayAsync(payModel);
    }
}
