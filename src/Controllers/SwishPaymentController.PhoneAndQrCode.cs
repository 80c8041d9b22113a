/*
 * Two checkout actions share the same lookups: UsePhone starts or reuses a Swish payment request
 * for an order GUID and answers with the ok/error JSON, and QrCode serves the PNG for the
 * customer's current pending payment. Both resolve the customer from its GUID and look up the
 * order by GUID. The order may not exist yet, and an existing order that is deleted or belongs to
 * someone else is refused. With no order, the customer's pending record for the store must carry
 * the same order GUID. UsePhone creates or refreshes that record through
 * EnsurePaymentRequestAsync, and QrCode reads its Token.
 */
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SwishPayment.Controllers;

public partial class SwishPaymentController : BasePaymentController
{
    #region Methods

    /// <summary>
    /// Starts a Swish payment for the given order.
    /// </summary>
    /// <param name="customerGuid">Customer GUID</param>
    /// <param name="orderGuid">Order GUID</param>
    /// <param name="phoneNumber">Payer phone number (only when ShowPhoneNumberField=true)</param>
    /// <returns>The ok/error JSON the payment page expects, carrying the URL to go to next</returns>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UsePhone(Guid customerGuid, Guid orderGuid, string phoneNumber)
    {
        // Failures here come back as error JSON rather than as an exception, so the payment page
        // always gets the ok/error shape it reads.
        if (!await IsPaymentMethodEnabledAsync())
            return ErrorJson(await GetResourceAsync("Plugins.Payments.Swish.WrongFlow"));

        // Only the Customer part of the lookup is used here; the differentCustomer flag that
        // ReturnHandler uses is ignored.
        var customer = (await GetCustomerAsync(customerGuid)).Customer;
        if (customer == null)
            return ErrorJson(string.Format(
                await GetResourceAsync("Plugins.Payments.Swish.CustomerNotFound"), customerGuid));

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        // A null order is allowed, since it may not have been created yet; only an existing order
        // is checked. Deleted orders and other customers' orders get the same InvoiceNotFound text
        // as an unknown GUID.
        if (order != null && (order.Deleted || order.CustomerId != customer.Id))
            return ErrorJson(await GetResourceAsync("Plugins.Payments.Swish.InvoiceNotFound"));

        //order no longer pending — go straight to the "order complete" page
        if (order != null && order.PaymentStatus != PaymentStatus.Pending)
            return Json(new { ok = true, redirectUrl = BuildReturnUrl(customerGuid, orderGuid) });

        var store = await _storeContext.GetCurrentStoreAsync();

        // Settings and the pending record belong to the order's store when the order exists, and
        // to the current store otherwise. For example, an order placed in store 2 and paid from
        // store 1 still uses store 2's settings.
        var storeId = order?.StoreId ?? store.Id;
        var settings = await _swishPaymentManager.LoadSettingsAsync(storeId);
        // May be null when the customer has no pending payment in that store.
        var pending = await _swishPaymentManager.GetPendingAsync(customer, storeId);

        if (order == null)
        {
            // Without an order, the GUID is known only through the pending record. The property
            // pattern fails for a null record, so a missing record and one for another GUID are
            // both refused.
            if (pending is not { OrderGuid: var pendingOrderGuid } || pendingOrderGuid != orderGuid)
                return ErrorJson(await GetResourceAsync("Plugins.Payments.Swish.InvoiceNotFound"));
        }

        string? payerAlias = null;
        // The number is read only when the field is shown. Blank input leaves payerAlias null, and
        // that null is what EnsurePaymentRequestAsync receives.
        if (settings.ShowPhoneNumberField && !string.IsNullOrWhiteSpace(phoneNumber))
        {
            // A null alias means the number could not be resolved, and the request is stopped
            // before any Swish call.
            payerAlias = await _swishPaymentManager.ResolvePayerAliasAsync(phoneNumber, customer);
            if (payerAlias == null)
                return ErrorJson(await GetResourceAsync("Plugins.Payments.Swish.InvalidPhoneNumber"));
        }

        if (order == null)
        {
            // Checkout rules are checked only while no order exists; the whole error list goes
            // back as is.
            var validationErrors = await _swishPaymentManager.ValidateCheckoutAsync(customer, store);
            if (validationErrors.Any())
                return ErrorJson(validationErrors);
        }

        try
        {
            // The returned record replaces the one loaded above, so the redirect choice below
            // reads the status from this call.
            pending = await _swishPaymentManager.EnsurePaymentRequestAsync(customer, store, orderGuid, order, payerAlias, true);

            if (_showDebugInfo)
            {
                await LogDebugAsync(
                    $"[Swish] usePhone | orderGuid={orderGuid} | pending={pending.Id} | ecommerce={(pending.IsECommerce ? "yes" : "no")} | lastStatus='{pending.LastStatus}");
            }

            //an instantly accepted payment goes straight to the "order complete" page
            var redirectUrl = SwishStatus.IsPaid(pending.LastStatus)
                ? BuildReturnUrl(customerGuid, orderGuid)
                : BuildPayUrl(customerGuid, orderGuid);

            return Json(new { ok = true, redirectUrl });
        }
        catch (SwishException ex)
        {
            await _logger.WarningAsync(
                $"[Swish] Swish payment failed for order {orderGuid}: {ex.Message}", ex);

            // Swish errors are turned into localized text for the page.
            var localized = await ParseErrorMessageAsync(ex);

            return ErrorJson(localized);
        }
        catch (Exception ex)
        {
            // Any other exception gives the page only the generic text; its message goes to the
            // log alone.
            await _logger.ErrorAsync(
                $"[Swish] Swish payment failed for order {orderGuid}: {ex.Message}", ex);

            return ErrorJson(await GetResourceAsync("Plugins.Payments.Swish.GeneralError"));
        }
    }

    /// <summary>
    /// Renders the Swish QR code (PNG) for the customer's current pending payment.
    /// </summary>
    /// <param name="customerGuid">Customer GUID</param>
    /// <param name="orderGuid">Order GUID</param>
    /// <returns>200 with a PNG image, or 404 when there is no scannable QR code to show</returns>
    public async Task<IActionResult> QrCode(Guid customerGuid, Guid orderGuid)
    {
        // Headers are set before any check, so 404 answers also carry them.
        SetNoCacheHeaders();

        // Every refusal in this action is a plain 404 with no body text.
        if (!await IsPaymentMethodEnabledAsync())
            return NotFound();

        var customer = (await GetCustomerAsync(customerGuid)).Customer;
        if (customer == null)
            return NotFound();

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        if (order != null && (order.Deleted || order.CustomerId != customer.Id))
            return NotFound();

        var store = await _storeContext.GetCurrentStoreAsync();
        // Uses the same store choice as UsePhone: the order's store if the order exists, otherwise
        // the current store.
        var pending = await _swishPaymentManager.GetPendingAsync(customer, order?.StoreId ?? store.Id);
        // A QR code is fetched only for a pending record of this very order that holds a non-blank
        // Token.
        if (pending is not { OrderGuid: var pendingOrderGuid } || pendingOrderGuid != orderGuid ||
            string.IsNullOrWhiteSpace(pending.Token))
            return NotFound();

        try
        {
            // A null or empty image and any exception from the fetch all end as 404; exceptions
            // are also logged as a warning.
            var image = await _swishPaymentManager.GetQrCodeAsync(pending);
            if (image == null || image.Length == 0)
                return NotFound();

            return File(image, "image/png");
        }
        catch (Exception ex)
        {
            await _logger.WarningAsync(
                $"[Swish] Could not fetch the Swish QR code for pending payment {pending.Id}: {ex.Message}", ex);
            return NotFound();
        }
    }

    #endregion

}
