namespace Elnonex.Netsuitepackage;

/// <summary>
/// Freshly generated NetSuite JWT client key material. Store the private key securely and
/// never transmit it to NetSuite. The public certificate is the text to paste into NetSuite.
/// </summary>
public sealed record CertificateMaterial(
    string PrivateKeyPem,
    string PublicCertificatePem,
    string Thumbprint,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter);
