namespace MelveVo.Plugin.Payments.SwishPayment.Domain;

/// <summary>
/// Runtime information about the configured Swish client certificate.
/// </summary>
public class CertificateInfo
{
    public string? FilePath { get; set; }

    public string? ConfiguredPath { get; set; }

    public bool FileExists { get; set; }

    public bool Loaded { get; set; }

    public string? Subject { get; set; }

    public string? CommonName { get; set; }

    public string? Issuer { get; set; }

    public string? Thumbprint { get; set; }

    public DateTime? NotBefore { get; set; }

    public DateTime? NotAfter { get; set; }

    public int DaysLeft { get; set; }

    public bool IsExpired { get; set; }

    public bool IsTestCertificate => SwishRoot?.Contains("Test", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// True when the Swish test certificate is used against the production API or
    /// a production certificate against the test API.
    /// </summary>
    public bool EnvironmentMismatch { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// PayeeAlias (merchant Swish number) should match the CN of the certificate.
    /// </summary>
    public bool CommonNameMatchesPayeeAlias { get; set; }

    /// <summary>
    /// Length of the certificate chain as found in the file.
    /// </summary>
    public int ChainLength { get; set; }

    public string? KeyStorage { get; set; }

    public string? KeyStorageNotes { get; set; }

    /// <summary>
    /// Intermediate certificates found in the intermediates file but missing from the p12.
    /// </summary>
    public bool IntermediatesMissing { get; set; }

    public string? ChainNotes { get; set; }

    public string? IntermediatesFile { get; set; }

    public string? ChainMissingIssuer { get; set; }

    public string? SwishRoot { get; set; }

    public IList<ChainItem> Chain { get; set; } = new List<ChainItem>();

    public class ChainItem
    {
        public string? Name { get; set; }

        public string? IssuerName { get; set; }

        public bool InFile { get; set; }
    }
}
