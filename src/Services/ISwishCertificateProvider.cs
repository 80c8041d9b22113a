using System.Security.Cryptography.X509Certificates;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using Nop.Core.Domain.Security;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

/// <summary>
/// Loads and caches the Swish mutual-TLS certificate and HttpClient.
/// </summary>
public interface ISwishCertificateProvider
{
    /// <summary>
    /// Resolves the path of the certificate file.
    /// </summary>
    string ResolvePath(SwishPaymentSettings settings);

    bool CertificateFileExists(SwishPaymentSettings settings);

    /// <summary>
    /// Returns the collection with the certificate used to secure communication with Swish.
    /// </summary>
    X509Certificate2Collection Load(SwishPaymentSettings settings);

    HttpClient GetClient(SwishPaymentSettings settings, ProxySettings proxySettings);

    CertificateInfo Describe(SwishPaymentSettings settings);

    /// <summary>Saves an uploaded certificate; returns (path, password).</summary>
    System.Threading.Tasks.Task<(string path, string password)> SaveUploadedAsync(int storeScope, byte[] fileBytes, string fileName, string? password, byte[]? keyBytes = null);

    bool TryNextKeyStorage(SwishPaymentSettings settings);

    void Invalidate();
}
