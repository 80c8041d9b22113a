/*
 * Turns the plugin's settings into a loaded merchant certificate and a mutual-TLS HttpClient for
 * Swish calls. LoadEntry reads the PKCS#12 file, appends any PEM intermediates from the same
 * folder, and caches the result per path and key-storage flags; GetClient builds on Load and
 * caches one client per path, key-storage index and proxy settings. The key-storage index for each
 * path starts at 0. TryNextKeyStorage moves it to the next entry of KeyStorages and clears both
 * caches, so the next Load or GetClient imports the key again with other flags. Describe reports
 * on the loaded certificate for display. SaveUploadedAsync writes an upload under the web root and
 * calls Invalidate, which resets every cache.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using Microsoft.AspNetCore.Hosting;
using Nop.Core.Domain.Security;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

/// <summary>
/// Loads the merchant certificate and keeps one mutual-TLS HttpClient per certificate and key storage.
/// </summary>
public class SwishCertificateProvider : ISwishCertificateProvider
{
    // key storages to try in turn when a handshake fails on the private key
    private static readonly (X509KeyStorageFlags Flags, string Notes)[] KeyStorages =
    {
        (X509KeyStorageFlags.DefaultKeySet, "the platform's default key storage"),
        (X509KeyStorageFlags.MachineKeySet, "machine key store"),
        (X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet, "user key store, persisted"),
        (X509KeyStorageFlags.EphemeralKeySet, "key kept in memory only")
    };

    private readonly IWebHostEnvironment _webHostEnvironment;
    /// <summary>
    /// Keyed by "path|flags". FileCount is the number of certificates read from the PKCS#12 file,
    /// before any intermediates are appended.
    /// </summary>
    private readonly ConcurrentDictionary<string, (X509Certificate2Collection All, int FileCount)> _certificates = new();
    /// <summary>
    /// Keyed by path, key-storage index and proxy fields. A proxy change therefore gets a new
    /// client, and the old ones stay here until a cache clear.
    /// </summary>
    private readonly ConcurrentDictionary<string, HttpClient> _clients = new();
    /// <summary>
    /// Maps a resolved path to an index into KeyStorages; a path with no entry reads as 0, the
    /// default key set.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _keyStorage = new();

    public SwishCertificateProvider(IWebHostEnvironment webHostEnvironment)
    {
        _webHostEnvironment = webHostEnvironment;
    }

    /// <summary>
    /// Falls back to ContentRoot/wwwroot when the host reports no web root.
    /// </summary>
    private string WebRootPath =>
        _webHostEnvironment.WebRootPath ?? Path.Combine(_webHostEnvironment.ContentRootPath, "wwwroot");

    public string ResolvePath(SwishPaymentSettings settings)
    {
        // An empty setting gives the default file in SwishDefaults.CertificateFolder, named from
        // the sandbox or production environment name.
        var path = settings.CertificatePath?.Trim();
        if (string.IsNullOrEmpty(path))
            path = Path.Combine(SwishDefaults.CertificateFolder,
                string.Format(SwishDefaults.CertificateFileFormat, SwishEnvironment.GetName(settings.UseSandbox)));

        // Rooted paths are kept as given; others are joined to the web root after leading ~, / and
        // \ are trimmed. For example, "~/certs/a.p12" becomes web root + "certs/a.p12".
        return Path.IsPathRooted(path) ? path : Path.Combine(WebRootPath, path.TrimStart('~', '/', '\\'));
    }

    public bool CertificateFileExists(SwishPaymentSettings settings) => File.Exists(ResolvePath(settings));

    public X509Certificate2Collection Load(SwishPaymentSettings settings) => LoadEntry(settings).All;

    private (X509Certificate2Collection All, int FileCount) LoadEntry(SwishPaymentSettings settings)
    {
        var path = ResolvePath(settings);
        var flags = KeyStorages[_keyStorage.GetValueOrDefault(path)].Flags;

        // The flags are part of the key, so moving to another key storage reads the file again
        // instead of reusing the entry.
        return _certificates.GetOrAdd(path + "|" + flags, _ =>
        {
            var certificates = OpenPkcs12(File.ReadAllBytes(path), settings.CertificatePassword, flags);
            var fileCount = certificates.Count;

            // The intermediates file is optional. Certificates already present (same thumbprint)
            // are skipped, and the rest are appended after the file's own, so every index at or
            // above fileCount is an intermediate.
            var intermediatesPath = Path.Combine(Path.GetDirectoryName(path)!, SwishDefaults.IntermediatesFileName);
            if (File.Exists(intermediatesPath))
            {
                var intermediates = new X509Certificate2Collection();
                intermediates.ImportFromPemFile(intermediatesPath);
                foreach (var intermediate in intermediates)
                    if (certificates.Find(X509FindType.FindByThumbprint, intermediate.Thumbprint, false).Count == 0)
                        certificates.Add(intermediate);
            }

            return (certificates, fileCount);
        });
    }

    public HttpClient GetClient(SwishPaymentSettings settings, ProxySettings proxySettings)
    {
        var path = ResolvePath(settings);
        // The key-storage index in the key is the same one Load uses inside the factory, so client
        // and certificate entry match.
        var key = $"{path}|{_keyStorage.GetValueOrDefault(path)}|{proxySettings?.Enabled}|{proxySettings?.Address}|{proxySettings?.Port}";

        return _clients.GetOrAdd(key, _ =>
        {
            var certificates = Load(settings);
            // The first certificate with a private key is the client certificate; all the others,
            // including appended intermediates, are sent with it as its chain. offline: true means
            // no certificate is fetched over the network while building the context.
            var leaf = certificates.FirstOrDefault(c => c.HasPrivateKey)
                ?? throw new SwishException("The Swish certificate has no private key.");
            var chain = new X509Certificate2Collection(certificates.Where(c => c != leaf).ToArray());

            var handler = new SocketsHttpHandler
            {
                SslOptions = new SslClientAuthenticationOptions
                {
                    // only the certificate with the private key goes as client certificate, with its chain
                    ClientCertificateContext = SslStreamCertificateContext.Create(leaf, chain, offline: true)
                }
            };

            if (proxySettings?.Enabled == true)
            {
                handler.UseProxy = true;
                handler.PreAuthenticate = proxySettings.PreAuthenticate;
                handler.Proxy = new WebProxy($"http://{proxySettings.Address}:{proxySettings.Port}")
                {
                    BypassProxyOnLocal = proxySettings.BypassOnLocal,
                    Credentials = string.IsNullOrEmpty(proxySettings.Username)
                        ? null
                        : new NetworkCredential(proxySettings.Username, proxySettings.Password)
                };
            }

            // The client is kept in _clients and reused by every caller with the same key; nothing
            // here disposes it.
            return new HttpClient(handler);
        });
    }

    public CertificateInfo Describe(SwishPaymentSettings settings)
    {
        var path = ResolvePath(settings);
        var keyStorage = KeyStorages[_keyStorage.GetValueOrDefault(path)];
        var info = new CertificateInfo
        {
            ConfiguredPath = settings.CertificatePath,
            FilePath = path,
            FileExists = File.Exists(path),
            KeyStorage = keyStorage.Flags.ToString(),
            KeyStorageNotes = keyStorage.Notes
        };

        // A missing file is reported in Error without attempting a load.
        if (!info.FileExists)
        {
            info.Error = $"Certificate file not found: {path}";
            return info;
        }

        try
        {
            var (certificates, fileCount) = LoadEntry(settings);
            var leaf = certificates.FirstOrDefault(c => c.HasPrivateKey);
            if (leaf == null)
            {
                info.Error = "The certificate file holds no certificate with a private key.";
                return info;
            }

            info.Loaded = true;
            info.Subject = leaf.Subject;
            info.CommonName = leaf.GetNameInfo(X509NameType.SimpleName, false);
            info.Issuer = leaf.Issuer;
            info.Thumbprint = leaf.Thumbprint;
            info.NotBefore = leaf.NotBefore;
            info.NotAfter = leaf.NotAfter;
            // Rounded down, so 10.6 days left gives 10; after expiry the value turns negative, and
            // 0.4 days past gives -1.
            info.DaysLeft = (int)Math.Floor((leaf.NotAfter - DateTime.Now).TotalDays);
            info.IsExpired = leaf.NotAfter < DateTime.Now;
            // Only digits are compared, so a name "123-45" matches a payee alias "12345". The
            // length check keeps two digit-free values from counting as a match.
            info.CommonNameMatchesPayeeAlias = Digits(info.CommonName) == Digits(settings.PayeeAlias) && Digits(info.CommonName).Length > 0;

            var (chain, root, missingIssuer) = BuildChain(leaf, certificates);
            foreach (var certificate in chain)
                info.Chain.Add(new CertificateInfo.ChainItem
                {
                    Name = certificate.GetNameInfo(X509NameType.SimpleName, false),
                    IssuerName = certificate.GetNameInfo(X509NameType.SimpleName, true),
                    InFile = certificates.IndexOf(certificate) < fileCount
                });
            info.ChainLength = info.Chain.Count;
            info.SwishRoot = root;
            info.ChainMissingIssuer = missingIssuer;
            // A mismatch is reported only once a root is known; with no root, the environment
            // cannot be judged.
            info.EnvironmentMismatch = root != null && info.IsTestCertificate != settings.UseSandbox;

            // The names listed here came from the intermediates file, not from the certificate
            // file.
            var fromIntermediates = info.Chain.Where(c => !c.InFile).Select(c => c.Name).ToList();
            info.IntermediatesMissing = fromIntermediates.Any();
            if (info.IntermediatesMissing)
            {
                info.IntermediatesFile = Path.Combine(Path.GetDirectoryName(path)!, SwishDefaults.IntermediatesFileName);
                info.ChainNotes = "intermediates not in the certificate file: " + string.Join(", ", fromIntermediates);
            }
            else if (missingIssuer != null)
                info.ChainNotes = "issuer not found: " + missingIssuer;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or SwishException)
        {
            info.Error = ex.Message;
        }

        return info;
    }

    /// <summary>
    /// A separate key file means the certificate and key are joined in memory. Otherwise only a
    /// .p12 or .pfx is accepted, and it is opened with an in-memory key to check that it reads; any
    /// other upload is refused.
    /// </summary>
    public async Task<(string path, string password)> SaveUploadedAsync(int storeScope, byte[] fileBytes, string fileName, string? password, byte[]? keyBytes = null)
    {
        var extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        X509Certificate2Collection certificates;
        if (keyBytes != null)
            certificates = FromCertificateAndKey(fileBytes, keyBytes, password);
        else if (extension is ".p12" or ".pfx")
            certificates = OpenPkcs12(fileBytes, password, X509KeyStorageFlags.EphemeralKeySet);
        else
            throw new SwishException("No private key: upload the certificate with its private key file (PEM), or a .p12/.pfx file with its password.");

        var leaf = certificates.FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new SwishException("The certificate file holds no private key: upload the .p12/.pfx with its key, or the certificate with its key file.");

        var root = BuildChain(leaf, certificates).Root;
        // A root name containing "Test", in any case, selects the sandbox environment name; a root
        // not found gives the production name.
        var environment = SwishEnvironment.GetName(root?.Contains("Test", StringComparison.OrdinalIgnoreCase) == true);
        var relativePath = SwishDefaults.CertificateFolder + "/" + string.Format(SwishDefaults.CertificateFileFormat,
            storeScope > 0 ? $"{environment}-{storeScope}" : environment);

        var fullPath = Path.Combine(WebRootPath, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // A .p12 or .pfx is written byte for byte; a joined certificate and key is exported as
        // PKCS#12 under the given password.
        await File.WriteAllBytesAsync(fullPath, keyBytes == null ? fileBytes : certificates.Export(X509ContentType.Pkcs12, password)!);
        // Clears every cache and the key-storage indexes for all paths, so the next use starts
        // again from the default key set.
        Invalidate();

        return (relativePath, password ?? string.Empty);
    }

    public bool TryNextKeyStorage(SwishPaymentSettings settings)
    {
        var path = ResolvePath(settings);
        // With four storages, index 3 gives next 4, which equals the length: false is returned and
        // nothing changes.
        var next = _keyStorage.GetValueOrDefault(path) + 1;
        if (next >= KeyStorages.Length)
            return false;

        _keyStorage[path] = next;
        // Both caches are cleared for every path, but the indexes of other paths stay as they are.
        _certificates.Clear();
        _clients.Clear();
        return true;
    }

    public void Invalidate()
    {
        _certificates.Clear();
        _clients.Clear();
        _keyStorage.Clear();
    }

    private static X509Certificate2Collection OpenPkcs12(byte[] bytes, string password, X509KeyStorageFlags flags)
    {
        try
        {
            return X509CertificateLoader.LoadPkcs12Collection(bytes, password, flags);
        }
        catch (CryptographicException ex)
        {
            // A wrong password and a file that is not PKCS#12 both arrive here as the same
            // SwishException.
            throw new SwishException($"The certificate file could not be opened (wrong password or not a .p12/.pfx file): {ex.Message}", ex);
        }
    }

    private static X509Certificate2Collection FromCertificateAndKey(byte[] certificateBytes, byte[] keyBytes, string password)
    {
        try
        {
            var certificates = new X509Certificate2Collection();
            var certificateText = Encoding.ASCII.GetString(certificateBytes);
            // Text with a PEM header is read as PEM and may hold several certificates; anything
            // else is read as one binary certificate.
            if (certificateText.Contains("-----BEGIN CERTIFICATE-----"))
                certificates.ImportFromPem(certificateText);
            else
                certificates.Add(X509CertificateLoader.LoadCertificate(certificateBytes));

            var keyText = Encoding.ASCII.GetString(keyBytes);
            // The first certificate is taken as the one the key belongs to.
            var leaf = certificates[0];
            // The key type follows the certificate: RSA when it has an RSA public key, ECDsa
            // otherwise.
            AsymmetricAlgorithm key = leaf.GetRSAPublicKey() != null ? RSA.Create() : ECDsa.Create();
            // Only an encrypted PEM key uses the password.
            if (keyText.Contains("ENCRYPTED PRIVATE KEY"))
                key.ImportFromEncryptedPem(keyText, password);
            else
                key.ImportFromPem(keyText);

            // The copy bound to the key replaces element 0, so the leaf with a private key stays
            // first in the collection.
            certificates[0] = key is RSA rsa ? leaf.CopyWithPrivateKey(rsa) : leaf.CopyWithPrivateKey((ECDsa)key);
            return certificates;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            throw new SwishException($"The certificate and key could not be joined: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The chain from the leaf through the certificates at hand, the root it ends at and the issuer not found.
    /// </summary>
    private static (List<X509Certificate2> Chain, string Root, string MissingIssuer) BuildChain(X509Certificate2 leaf, X509Certificate2Collection certificates)
    {
        var chain = new List<X509Certificate2>();
        // Follows issuer links through the given certificates; a certificate already in the chain
        // stops the walk, so a loop of links ends.
        for (var current = leaf; current != null && !chain.Contains(current);)
        {
            chain.Add(current);
            var issuerName = current.GetNameInfo(X509NameType.SimpleName, true);
            // A self-signed certificate is the root; its issuer name is its own name.
            if (current.SubjectName.Name == current.IssuerName.Name)
                return (chain, issuerName, null);

            // The next certificate is the one whose subject equals the last one's issuer, compared
            // as full distinguished names.
            current = certificates.FirstOrDefault(c => c.SubjectName.Name == chain[^1].IssuerName.Name);
            // An issuer that is not present still counts as the root when its name contains
            // "Root"; otherwise it is reported as missing. For example, a leaf whose issuer is "X
            // Root CA" and not in the set gives Root "X Root CA" and no missing issuer.
            if (current == null)
                return issuerName.Contains("Root", StringComparison.OrdinalIgnoreCase)
                    ? (chain, issuerName, null)
                    : (chain, null, issuerName);
        }

        // Reached only when a loop stops the walk, so neither a root nor a missing issuer is
        // named.
        return (chain, null, null);
    }

    /// <summary>
    /// A null value gives an empty string of digits.
    /// </summary>
    private static string Digits(string value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());
}
