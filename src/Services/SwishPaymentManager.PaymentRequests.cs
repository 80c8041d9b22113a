/*
 * Builds and manages Swish payment requests at checkout. ValidateCheckoutAsync gathers cart,
 * customer, billing and shipping warnings before a request is made. EnsurePaymentRequestAsync
 * decides whether to reuse the stored pending request, cancel it or create a new one. A new
 * request is made either for an existing order (order SEK total, mode BeforePayment) or for the
 * cart (cart SEK total, mode AfterPayment). GetStatusAsync reads status through the static cache
 * and falls back to the cached value when rate-limited. It saves the pending record only when
 * status or error code changes.
 */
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

            // Disabled checkout returns just this warning and skips every other check.
            if (_orderSettings.CheckoutDisabled)
            {
                warnings.Add(await _localizationService.GetResourceAsync("Shopping cart.CheckoutDisabled"));
                return warnings;
            }

            // A null customer or store gives an empty cart, so past the empty check both are known
            // to be non-null.
            var cart = customer != null && store != null
                ? await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id)
                : new List<ShoppingCartItem>();

            if (!cart.Any())
            {
                warnings.Add(await _localizationService.GetResourceAsync("Swish.Checkout.CartEmpty"));
                return warnings;
            }

            // The guest restriction adds a warning, but the checks continue so every problem is
            // reported in one list.
            if (await _customerService.IsGuestAsync(customer) && !_orderSettings.AnonymousCheckoutAllowed)
                warnings.Add(await _localizationService.GetResourceAsync("Swish.Checkout.AnonymousNotAllowed"));

            var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(
                customer, NopCustomerDefaults.CheckoutAttributes, store.Id);

            // The true argument has nopCommerce also validate the checkout attributes.
            foreach (var cartWarning in await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributesXml, true))
                warnings.Add(cartWarning);

            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                // Each item's warnings are computed from its stored price, rental dates and
                // quantity.
                foreach (var itemWarning in await _shoppingCartService.GetShoppingCartItemWarningsAsync(
                    customer, item.ShoppingCartType, product, store.Id, item.AttributesXml,
                    item.CustomerEnteredPrice, item.RentalStartDateUtc, item.RentalEndDateUtc,
                    item.Quantity, false, item.Id))
                    warnings.Add(itemWarning);
            }

            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

            if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                // Minimum amounts are set in the primary store currency and converted to the
                // working currency for the message.
                var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
                    _orderSettings.MinOrderSubtotalAmount, workingCurrency);
                warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("Swish.Checkout.MinSubtotal"),
                    await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
            }

            if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
            {
                var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
                    _orderSettings.MinOrderTotalAmount, workingCurrency);
                warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("Swish.Checkout.MinTotal"),
                    await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
            }

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            // The billing address must exist, have a valid email and have a country that allows
            // billing. A missing country adds no warning, because negating a null AllowsBilling
            // stays null, and null == true is false.
            if (billingAddress == null || !CommonHelper.IsValidEmail(billingAddress.Email) ||
                !(await _countryService.GetCountryByAddressAsync(billingAddress))?.AllowsBilling == true)
                warnings.Add(await _localizationService.GetResourceAsync("Swish.Checkout.BillingNotAvailable"));

            if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
            {
                var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                    NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);

                // Shipping address checks are skipped only when pickup in store is allowed and the
                // customer has a saved pickup point.
                if (!_shippingSettings.AllowPickupInStore || pickupPoint == null)
                {
                    var shippingAddress = customer.ShippingAddressId.HasValue
                        ? await _customerService.GetCustomerShippingAddressAsync(customer)
                        : null;
                    // Same rule as billing, with a missing shipping address id counting as no
                    // address.
                    if (shippingAddress == null || !CommonHelper.IsValidEmail(shippingAddress.Email) ||
                        !(await _countryService.GetCountryByAddressAsync(shippingAddress))?.AllowsShipping == true)
                        warnings.Add(await _localizationService.GetResourceAsync("Swish.Checkout.ShippingNotAvailable"));
                }
            }

            // Blank and duplicate warnings are dropped; for example, two identical cart warnings
            // appear once.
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
            // The order's total converted to SEK is the requested amount, passed together with the
            // order's custom order number.
            var amount = await OrderTotalInSekAsync(order);

            return await CreatePendingPaymentAsync(
                settings, amount, payerAlias,
                order.CustomOrderNumber, order.OrderGuid, CreateOrderMode.BeforePayment,
                order.StoreId, customer, order);
        }

        /// <summary>Creates a payment request for a cart that has no order yet.</summary>
        public virtual async Task<SwishPendingPayment> CreatePaymentRequestForCartAsync(
            IList<ShoppingCartItem> cart,
            Customer customer,
            Store store,
            Guid orderGuid,
            string payerAlias)
        {
            // An empty or null cart throws with the localized empty-cart text before settings are
            // loaded.
            if (cart == null || !cart.Any())
                throw new NopException(await _localizationService.GetResourceAsync("Swish.Checkout.CartEmpty"));

            var settings = await LoadSettingsAsync(store.Id);
            var amount = await CartTotalInSekAsync(cart);
            // A cart whose SEK total can't be computed throws instead of requesting an amount.
            if (!amount.HasValue)
                throw new NopException(await _localizationService.GetResourceAsync("Swish.Checkout.CartTotalNotAvailable"));

            // Takes the first eight hex digits of the GUID; for example,
            // 1b4e28ba-2fa1-11d2-883f-0016d3cca427 becomes "1B4E28BA".
            var swishOrderId = orderGuid.ToString("N").Substring(0, 8).ToUpperInvariant();

            return await CreatePendingPaymentAsync(
                settings, amount.Value, payerAlias,
                swishOrderId, orderGuid, CreateOrderMode.AfterPayment,
                store.Id, customer, null);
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
            // The order's store takes precedence over the passed store, which is only read when
            // there is no order.
            var storeId = order?.StoreId ?? store.Id;
            payerAlias = string.IsNullOrWhiteSpace(payerAlias) ? null : payerAlias.Trim();

            // Check for an existing pending payment which may be reused or must be cancelled
            var pending = await GetPendingAsync(customer, storeId);
            // An order past Pending never gets a new request here. A pending for the same GUID is
            // returned, with LastStatus set to Paid in memory for a paid order. Otherwise an
            // unsaved record is built from the order, with the authorization transaction id as its
            // Id and a status of Paid, or else Created.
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
                    // forceNew also bypasses the status throttle, so the decision uses a fresh
                    // Swish status.
                    liveStatus = await GetStatusAsync(pending, forceNew);
                }
                catch (SwishException ex) when (ex.IsNotFound)
                {
                    // A request Swish no longer knows counts as having no live status, so it can't
                    // be reused and isn't cancelled.
                    liveStatus = null;
                }

                // A paid request is returned even with forceNew, so it is never replaced here.
                if (liveStatus != null && SwishStatus.IsPaid(liveStatus.Status))
                    return pending;

                // Reuse needs all four: a live status, the created state, a time before
                // ExpiresOnUtc and the same trimmed payer alias.
                var canReuse = liveStatus != null
                    && SwishStatus.IsCreated(liveStatus.Status)
                    && DateTime.UtcNow < pending.ExpiresOnUtc
                    && SameTrimmed(pending.PayerAlias, payerAlias);

                if (!forceNew && canReuse)
                {
                    if (_showDebugInfo)
                        await LogAsync($"EnsureSwishPayment REUSE {pending.Id} OrderGuid={orderGuid} Status={liveStatus.Status}");
                    return pending;
                }

                // Stale / changed alias — cancel the request before creating a new one
                if (liveStatus != null && SwishStatus.IsCreated(liveStatus.Status) && !pending.IsHardExpired)
                {
                    // Only a request that is still created and not hard expired is cancelled; any
                    // other is just replaced by the new request below.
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
                    // The earlier order, if one exists, is passed so CancelAsync can note and sync
                    // it.
                    var previousOrder = await _orderService.GetOrderByGuidAsync(pending.OrderGuid);
                    var cancelled     = await CancelAsync(pending, previousOrder, "Replaced by newer Swish attempt");
                    // A paid result for a GUID with no saved order is logged as an error, because
                    // no order exists to record that payment.
                    if (cancelled != null && SwishStatus.IsPaid(cancelled.Status) && previousOrder == null)
                    {
                        await _logger.ErrorAsync(
                            $"Swish: abandoned payment {pending.Id} was paid for OrderGuid={pending.OrderGuid} " +
                            $"with no order saved. CustomerId={customer?.Id}.");
                    }
                }
                catch (Exception ex)
                {
                    // Cancel errors are logged and swallowed, so creating the new request still
                    // goes ahead.
                    await LogAsync($"Swish: cancel previous pending {pending.Id} failed: {ex.Message}");
                }
            }

            // Create a new payment request.
            if (order != null)
                return await CreatePaymentRequestForOrderAsync(order, customer, store, payerAlias);

            // Without an order, the passed store's current cart is used with the given order GUID.
            var cart = await _shoppingCartService.GetShoppingCartAsync(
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
            // A missing pending or an invalid id returns null with no cache read or API call.
            if (pending == null || !SwishUuid.IsValid(pending.Id))
                return null;

            // Throttle check
            var cacheKey = ToCacheKey(
                SwishDefaults.StatusCacheKey, pending.Id.ToUpperInvariant(), 10);

            StatusEntry cached = null;
            // Reads the same key CancelAsync writes, so a cancel response also serves as cached
            // status.
            var prevJson = await _staticCacheManager.GetAsync<string>(cacheKey, (string)null);
            if (!string.IsNullOrWhiteSpace(prevJson))
            {
                // Unreadable cached JSON counts as no cache, so a fresh fetch follows.
                try { cached = Newtonsoft.Json.JsonConvert.DeserializeObject<StatusEntry>(prevJson); }
                catch { cached = null; }
            }

            if (cached?.Payment != null)
            {
                if (SwishStatus.IsFinal(cached.Payment.Status))
                    return cached.Payment; // a final status never changes

                // A non-final status fetched less than SwishPollMinIntervalMs ago is returned
                // unless bypassThrottle is set.
                if (!bypassThrottle &&
                    cached.FetchedUtc > DateTime.UtcNow.AddMilliseconds(-SwishDefaults.SwishPollMinIntervalMs))
                    return cached.Payment;
            }

            var settings = await LoadSettingsAsync(pending.StoreId);
            SwishPaymentRequest payment;

            try
            {
                // Only a rate-limited call with a cached payment falls back; without a cache, or
                // for any other error, the exception propagates.
                payment = await _apiClient.GetPaymentRequestAsync(pending.Id, settings);
            }
            catch (SwishException ex) when (ex.IsRateLimited && cached?.Payment != null)
            {
                return cached.Payment; // Fall back to stale cache when rate-limited
            }

            // Cache the fresh response
            await _staticCacheManager.SetAsync(cacheKey, Newtonsoft.Json.JsonConvert.SerializeObject(
                new StatusEntry { FetchedUtc = DateTime.UtcNow, Payment = payment }));

            // Persist changed status to DB
            var status = SwishStatus.Normalize(payment.Status);
            // The pending record is saved only when the normalized status or the error code
            // changed, with null and empty error codes counting as equal.
            if (!string.Equals(pending.LastStatus, status, StringComparison.Ordinal) ||
                !string.Equals(pending.LastErrorCode ?? "", payment.ErrorCode ?? "", StringComparison.Ordinal))
            {
                pending.LastStatus = status;
                pending.LastErrorCode = payment.ErrorCode;
                pending.LastCheckedUtc = DateTime.UtcNow;
                await RestorePendingAsync(pending);

                if (_showDebugInfo)
                    await LogAsync($"SwishStatus {pending.Id} OrderGuid={pending.OrderGuid} Status={status} ErrorCode={payment.ErrorCode} ErrorMessage={payment.ErrorMessage}");
            }

            return payment;
        }

        /// <summary>Fetches Swish payment status directly from the API.</summary>
        public virtual async Task<SwishPaymentRequest> GetPaymentRequestAsync(string id, int storeId)
        {
            // Unlike GetStatusAsync, this skips the cache and doesn't update any pending record.
            var settings = await LoadSettingsAsync(storeId);
            return await _apiClient.GetPaymentRequestAsync(id, settings);
        }

        #endregion
    }
}
