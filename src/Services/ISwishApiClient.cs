using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using Nop.Core;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

/// <summary>
/// Swish Commerce API client.
/// </summary>
public interface ISwishApiClient
{
    Task<(string id, string token)> CreatePaymentRequestAsync(string instructionUuid,
        SwishCreatePaymentRequest body, SwishPaymentSettings settings);

    Task<SwishPaymentRequest> GetPaymentRequestAsync(string id, SwishPaymentSettings settings);

    /// <summary>Cancels a payment request.</summary>
    Task<SwishPaymentRequest> CancelPaymentRequestAsync(string id, SwishPaymentSettings settings);

    /// <summary>Initiates a refund; returns the id of the created refund.</summary>
    Task<string> CreateRefundAsync(string instructionUuid, SwishCreateRefundRequest body,
        SwishPaymentSettings settings);

    Task<SwishRefund> GetRefundAsync(string id, SwishPaymentSettings settings);

    /// <param name="token">QR token from the create response.</param>
    /// <param name="format">svg or png.</param>
    Task<byte[]> GetQrCodeAsync(string token, string format, int size, SwishPaymentSettings settings);

    /// <summary>
    /// Tests the outbound connection.
    /// </summary>
    Task<(bool success, string message)> TestConnectionAsync(SwishPaymentSettings settings);
}
