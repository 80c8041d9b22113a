/*
 * Declares the service used by the Swish payment plugin. Settings loaded per store feed the URL,
 * configuration and message methods. The request-creation methods return a SwishPendingPayment,
 * which is then passed to the status, cancel and QR code calls. That pending record is also saved,
 * read and cleared per customer and store.
 */
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

public interface ISwishPaymentManager
{
    Task<SwishPaymentSettings> LoadSettingsAsync(int storeId);

    string GetApiBaseUrl(SwishPaymentSettings settings);
    string GetCallbackUrl(SwishPaymentSettings settings);
    string GetRefundCallbackUrl(SwishPaymentSettings settings);

    bool IsConfigured(SwishPaymentSettings settings);

    Task<Currency> GetSekCurrencyAsync();
    Task<decimal> ToSekAsync(decimal primaryAmount);
    Task<decimal> OrderAmountInSekAsync(decimal primaryAmount, Order order);
    Task<decimal> OrderTotalInSekAsync(Order order);
    /// <summary>
    /// The result is nullable, unlike the other amount methods, so callers must check it before
    /// using the total.
    /// </summary>
    Task<decimal?> CartTotalInSekAsync(IList<Nop.Core.Domain.Orders.ShoppingCartItem> cart);

    /// <summary>
    /// Pending payments are looked up by both customer and store, so one customer can have a
    /// separate pending payment in each store.
    /// </summary>
    Task<SwishPendingPayment?> GetPendingAsync(Customer customer, int storeId);
    Task SavePendingAsync(Customer customer, SwishPendingPayment pending);
    /// <summary>
    /// orderGuid defaults to null, so callers may clear a pending payment without naming an order.
    /// </summary>
    Task ClearPendingAsync(Customer customer, int storeId, Guid? orderGuid = null);
    Task<SwishPendingPayment?> GetCachedPendingAsync(string id);
    string BuildMessage(SwishPaymentSettings settings, string orderNumber);

    Task<IList<string>> ValidateCheckoutAsync(Customer customer, Store store);

    Task<SwishPendingPayment> CreatePaymentRequestForOrderAsync(Order order, Customer customer, Store store, string payerAlias);
    Task<SwishPendingPayment> CreatePaymentRequestForCartAsync(IList<Nop.Core.Domain.Orders.ShoppingCartItem> cart, Customer customer, Store store, Guid orderGuid, string payerAlias);
    /// <summary>
    /// Takes both an order GUID and a nullable Order, so it can be called before the order record
    /// exists.
    /// </summary>
    Task<SwishPendingPayment> EnsurePaymentRequestAsync(Customer customer, Store store, Guid orderGuid, Order? order, string payerAlias, bool forceNew);

    Task<SwishPaymentRequest> GetStatusAsync(SwishPendingPayment pending, bool bypassThrottle = false);
    Task<SwishPaymentRequest?> GetPaymentRequestAsync(string id, int storeId);
    /// <summary>
    /// Order is nullable and so is the result, so a cancel can run for a payment not yet tied to an
    /// order.
    /// </summary>
    Task<SwishPaymentRequest?> CancelAsync(SwishPendingPayment pending, Order? order, string reason);

    Task CheckPaymentAsync(SwishPaymentRequest payment, Order order);
    Task<Order?> GetNopCommerceOrderAsync(Guid orderGuid);
    Task<byte[]> GetQrCodeAsync(SwishPendingPayment pending);

    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
    Task ProcessRefundCallbackAsync(string refundId, SwishRefund posted, string callbackIdentifier);

    /// <summary>
    /// Both flags default to false when omitted.
    /// </summary>
    Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);

    Task<string> ResolvePayerAliasAsync(string? input, Customer? customer);
}
