// Stand-in for Swish: the throwaway test CA, server certificate and test merchant certificate it makes at start.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Swish;

/// <summary>
/// Swish's certificates stay the same from one connection to the next, but this stub makes a new
/// CA, server key and merchant key on every start, so files written by an earlier run no longer
/// match.
/// </summary>
public class Certs
{
    public const string MerchantRootName = "Test Swish Root CA";
    public const string MerchantPassword = "swish";

    public X509Certificate2 Ca { get; }
    public X509Certificate2 Server { get; }
    public byte[] MerchantP12 { get; }
    public string CaPem => Ca.ExportCertificatePem();

    public Certs(string[] hosts, string merchantAlias)
    {
        Ca = MakeCa("Swish Stand-in Test CA");
        var san = new SubjectAlternativeNameBuilder();
        foreach (var host in hosts)
            san.AddDnsName(host);
        Server = Issue(Ca, "CN=" + hosts[0], san.Build(), "1.3.6.1.5.5.7.3.1");

        var root = MakeCa(MerchantRootName);
        var merchant = Issue(root, "CN=" + merchantAlias, null, "1.3.6.1.5.5.7.3.2");
        MerchantP12 = new X509Certificate2Collection { merchant, X509CertificateLoader.LoadCertificate(root.RawData) }
            .Export(X509ContentType.Pkcs12, MerchantPassword);
    }

    public void Write(string outDir)
    {
        Directory.CreateDirectory(outDir);
        File.WriteAllBytes(Path.Combine(outDir, "merchant.p12"), MerchantP12);
        var system = "/etc/ssl/certs/ca-certificates.crt";
        var bundle = File.Exists(system) ? File.ReadAllText(system).TrimEnd() + "\n" : "";
        File.WriteAllText(Path.Combine(outDir, "ca-bundle.pem"), bundle + CaPem + "\n");
        File.WriteAllText(Path.Combine(outDir, "ca.pem"), CaPem + "\n");
    }

    private static X509Certificate2 MakeCa(string name)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
    }

    private static X509Certificate2 Issue(X509Certificate2 issuer, string subject, X509Extension san, string usage)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usage) }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
        if (san != null)
            request.CertificateExtensions.Add(san);
        var serial = RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7F;
        using var cert = request.Create(issuer, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
        return X509CertificateLoader.LoadPkcs12(cert.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
    }
}
