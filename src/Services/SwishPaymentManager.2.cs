using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.SwishPayment.Services
{
    public partial class SwishPaymentManager : ISwishPaymentManager
    {
        #region GET CHECKOUT

        public virtual async Task<IList<string>> ValidateCheckoutAsync(Customer customer, Store store)
        {
            var warnings = new List<string>();

            if (w.CheckoutDisabled)
            {
                warnings.Add(await wa.GetResourceAsync("Shopping cart.CheckoutDisabled"));
                return warnings;
            }

            var cart = customer != null && store != null
                ? await vx.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id)
                : new List<ShoppingCartItem>();

            if (!cart.Any())
            {
                warnings.Add(await wa.GetResourceAsync("Swish.Checkout.CartEmpty"));
                return warnings;
            }

            if (await vs.IsGuestAsync(customer) && !w.AnonymousCheckoutAllowed)
                warnings.Add(await wa.GetResourceAsync("Swish.Checkout.AnonymousNotAllowed"));

            var checkoutAttributesXml = await vt.GetAttributeAsync<string>(
                customer, NopCustomerDefaults.CheckoutAttributes, store.Id);

            foreach (var cartWarning in await vx.GetShoppingCartWarningsAsync(cart, checkoutAttributesXml, true))
                warnings.Add(cartWarning);

            foreach (var item in cart)
            {
                var product = await t.GetProductByIdAsync(item.ProductId);
                foreach (var itemWarning in await vx.GetShoppingCartItemWarningsAsync(
                    customer, item.ShoppingCartType, product, store.Id, item.AttributesXml,
                    item.CustomerEnteredPrice, item.RentalStartDateUtc, item.RentalEndDateUtc,
                    item.Quantity, false, item.Id))
                    warnings.Add(itemWarning);
            }

            var workingCurrency = await v.GetWorkingCurrencyAsync();

            if (!await wb.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                var minOrderSubtotalAmount = await vw.ConvertFromPrimaryStoreCurrencyAsync(
                    w.MinOrderSubtotalAmount, workingCurrency);
                warnings.Add(string.Format(
                    await wa.GetResourceAsync("Swish.Checkout.MinSubtotal"),
                    await u.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
            }

            if (!await wb.ValidateMinOrderTotalAmountAsync(cart))
            {
                var minOrderTotalAmount = await vw.ConvertFromPrimaryStoreCurrencyAsync(
                    w.MinOrderTotalAmount, workingCurrency);
                warnings.Add(string.Format(
                    await wa.GetResourceAsync("Swish.Checkout.MinTotal"),
                    await u.FormatPriceAsync(minOrderTotalAmount, true, false)));
            }

            var billingAddress = await vs.GetCustomerBillingAddressAsync(customer);
            if (billingAddress == null || !CommonHelper.IsValidEmail(billingAddress.Email) ||
                !(await vu.GetCountryByAddressAsync(billingAddress))?.AllowsBilling == true)
                warnings.Add(await wa.GetResourceAsync("Swish.Checkout.BillingNotAvailable"));

            if (await vx.ShoppingCartRequiresShippingAsync(cart))
            {
                var pickupPoint = await vt.GetAttributeAsync<PickupPoint>(customer,
                    NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);

                if (!x.AllowPickupInStore || pickupPoint == null)
                {
                    var shippingAddress = customer.ShippingAddressId.HasValue
                        ? await vs.GetCustomerShippingAddressAsync(customer)
                        : null;
                    if (shippingAddress == null || !CommonHelper.IsValidEmail(shippingAddress.Email) ||
                        !(await vu.GetCountryByAddressAsync(shippingAddress))?.AllowsShipping == true)
                        warnings.Add(await wa.GetResourceAsync("Swish.Checkout.ShippingNotAvailable"));
                }
            }

            return warnings
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Distinct()
                .ToList();
        }

        #endregion

        #region Create payment request modes

        /// <summary>Creates a payment request for an existing order, using its order GUID.</summary>
        public virtual async Task<SwishPendingPayment> CreatePaymentRequestForOrderAsync(
            Order order,
            Customer customer,
            Store store,
            string payerAlias)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var settings = await LoadSettingsAsync(order.StoreId);
            var amount = await OrderTotalInSekAsync(order);

            return await CreatePendingInternalAsync(
                settings, CreateOrderMode.BeforePayment,
                order.OrderGuid, customer, order.StoreId,
                amount, order.CustomOrderNumber, payerAlias, order);
        }

        /// <summary>Creates a payment request for a cart that has no order yet.</summary>
        public virtual async Task<SwishPendingPayment> CreatePaymentRequestForCartAsync(
            IList<ShoppingCartItem> cart,
            Customer customer,
            Store store,
            Guid orderGuid,
            string payerAlias)
        {
            if (cart == null || !cart.Any())
                throw new NopException(await wa.GetResourceAsync("Swish.Checkout.CartEmpty"));

            var settings = await LoadSettingsAsync(store.Id);
            var amount = await CartTotalInSekAsync(cart);
            if (!amount.HasValue)
                throw new NopException(await wa.GetResourceAsync("Swish.Checkout.CartTotalNotAvailable"));

            var swishOrderId = orderGuid.ToString("N").Substring(0, 8).ToUpperInvariant();

            return await CreatePendingInternalAsync(
                settings, CreateOrderMode.AfterPayment,
                orderGuid, customer, store.Id,
                amount.Value, swishOrderId, payerAlias, null);
        }

        #endregion

        #region Ensure / reuse

        public virtual async Task<SwishPendingPayment> EnsurePaymentRequestAsync(
            Customer customer,
            Store store,
            Guid orderGuid,
            Order order,
            string payerAlias,
            bool forceNew)
        {
            var storeId = order?.StoreId ?? store.Id;
            payerAlias = string.IsNullOrWhiteSpace(payerAlias) ? null : payerAlias.Trim();

            // Check for an existing pending payment which may be reused or must be cancelled
            var pending = await GetPendingAsync(customer, storeId);
            if (order != null && order.PaymentStatus != PaymentStatus.Pending)
            {
                if (pending != null && pending.OrderGuid == orderGuid)
                {
                    // Order exists and pending matches — reuse; mark as paid when the order is paid
                    if (order.PaymentStatus == PaymentStatus.Paid)
                        pending.LastStatus = SwishStatus.Paid;
                    return pending;
                }

                // Order exists but pending belongs to a different flow.
                // Return a minimal pending built from the order.
                return new SwishPendingPayment
                {
                    OrderGuid = orderGuid,
                    Id = order.AuthorizationTransactionId,
                    Mode = CreateOrderMode.BeforePayment,
                    StoreId = storeId,
                    CustomerId = customer?.Id ?? 0,
                    CustomerGuid = customer?.CustomerGuid ?? Guid.Empty,
                    LastStatus = order.PaymentStatus == PaymentStatus.Paid ? SwishStatus.Paid : SwishStatus.Created,
                    CreatedOnUtc = DateTime.UtcNow
                };
            }

            // A pending for this same order is reused while still created, unexpired and with the
            // same payer alias; otherwise it is cancelled and a new request is created below.
            if (pending != null && pending.OrderGuid == orderGuid &&
                SwishUuid.IsValid(pending.Id))
            {
                SwishPaymentRequest liveStatus = null;
                try
                {
                    liveStatus = await GetStatusAsync(pending, forceNew);
                }
                catch (SwishException ex) when (ex.IsNotFound)
                {
                    liveStatus = null;
                }

                if (liveStatus != null && SwishStatus.IsPaid(liveStatus.Status))
                    return pending;

                var canReuse = liveStatus != null
                    && SwishStatus.IsCreated(liveStatus.Status)
                    && DateTime.UtcNow < pending.ExpiresOnUtc
                    && AliasEquals(pending.PayerAlias, payerAlias);

                if (!forceNew && canReuse)
                {
                    if (y)
                        await Log($"EnsureSwishPayment REUSE {pending.Id} OrderGuid={orderGuid} Status={liveStatus.Status}");
                    return pending;
                }

                // Stale / changed alias — cancel the request before creating a new one
                if (liveStatus != null && SwishStatus.IsCreated(liveStatus.Status) && !pending.IsHardExpired)
                {
                    var cancelled = await CancelAsync(pending, order, "Replaced for new payment attempt");
                    if (cancelled != null && SwishStatus.IsPaid(cancelled.Status))
                        return pending; // paid just before we could cancel
                }
            }
            else if (pending != null && pending.OrderGuid != orderGuid &&
                     SwishUuid.IsValid(pending.Id) &&
                     !SwishStatus.IsFinal(pending.LastStatus) &&
                     !pending.IsHardExpired)
            {
                // Pending belongs to a different order GUID that is still non-final — cancel it.
                try
                {
                    var previousOrder = await vv.GetOrderByGuidAsync(pending.OrderGuid);
                    var cancelled     = await CancelAsync(pending, previousOrder, "Replaced by newer Swish attempt");
                    if (cancelled != null && SwishStatus.IsPaid(cancelled.Status) && previousOrder == null)
                    {
                        await wh.ErrorAsync(
                            $"Swish: abandoned payment {pending.Id} was paid for OrderGuid={pending.OrderGuid} " +
                            $"with no order saved. CustomerId={customer?.Id}.");
                    }
                }
                catch (Exception ex)
                {
                    await Log($"Swish: cancel previous pending {pending.Id} failed: {ex.Message}");
                }
            }

            // Create a new payment request.
            if (order != null)
                return await CreatePaymentRequestForOrderAsync(order, customer, store, payerAlias);

            var cart = await vx.GetShoppingCartAsync(
                customer, ShoppingCartType.ShoppingCart, store.Id);
            return await CreatePaymentRequestForCartAsync(cart, customer, store, orderGuid, payerAlias);
        }

        #endregion

        #region Status

        /// <summary>
        /// Fetches the payment request status from Swish, throttled through the static cache.
        /// </summary>
        public virtual async Task<SwishPaymentRequest> GetStatusAsync(SwishPendingPayment pending, bool bypassThrottle = false)
        {
            if (pending == null || !SwishUuid.IsValid(pending.Id))
                return null;

            // Throttle check
            var cacheKey = PrepareCacheKey(
                SwishDefaults.StatusCacheKey, pending.Id.ToUpperInvariant(), 10);

            StatusEntry cached = null;
            var prevJson = await wd.GetAsync<string>(cacheKey, (string)null);
            if (!string.IsNullOrWhiteSpace(prevJson))
            {
                try { cached = Newtonsoft.Json.JsonConvert.DeserializeObject<StatusEntry>(prevJson); }
                catch { cached = null; }
            }

            if (cached?.Payment != null)
            {
                if (SwishStatus.IsFinal(cached.Payment.Status))
                    return cached.Payment; // a final status never changes

                if (!bypassThrottle &&
                    cached.FetchedUtc > DateTime.UtcNow.AddMilliseconds(-SwishDefaults.SwishPollMinIntervalMs))
                    return cached.Payment;
            }

            var settings = await LoadSettingsAsync(pending.StoreId);
            SwishPaymentRequest payment;

            try
            {
                payment = await vq.GetPaymentRequestAsync(pending.Id, settings);
            }
            catch (SwishException ex) when (ex.IsRateLimited && cached?.Payment != null)
            {
                return cached.Payment; // Fall back to stale cache when rate-limited
            }

            // Cache the fresh response
            await wd.SetAsync(cacheKey, Newtonsoft.Json.JsonConvert.SerializeObject(
                new StatusEntry { FetchedUtc = DateTime.UtcNow, Payment = payment }));

            // Persist changed status to DB
            var status = SwishStatus.Normalize(payment.Status);
            if (!string.Equals(pending.LastStatus, status, StringComparison.Ordinal) ||
                !string.Equals(pending.LastErrorCode ?? "", payment.ErrorCode ?? "", StringComparison.Ordinal))
            {
                pending.LastStatus = status;
                pending.LastErrorCode = payment.ErrorCode;
                pending.LastCheckedUtc = DateTime.UtcNow;
                await UpdatePendingRecordAsync(pending);

                if (y)
                    await Log($"SwishStatus {pending.Id} OrderGuid={pending.OrderGuid} Status={status} ErrorCode={payment.ErrorCode} ErrorMessage={payment.ErrorMessage}");
            }

            return payment;
        }

        /// <summary>Fetches Swish payment status directly from the API.</summary>
        public virtual async Task<SwishPaymentRequest> GetPaymentRequestAsync(string id, int storeId)
        {
            var settings = await LoadSettingsAsync(storeId);
            return await vq.GetPaymentRequestAsync(id, settings);
        }

        #endregion
    }
}
