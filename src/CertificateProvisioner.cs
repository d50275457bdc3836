using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Elnonex.Netsuitepackage;

/// <summary>
/// Creates a ready-to-use certificate pair for NetSuite's native JWT integration.
/// </summary>
public static class CertificateProvisioner
{
    /// <summary>
    /// Generates a P-521 private key and its self-signed public certificate (ES512).
    /// The returned private-key PEM is sensitive; upload only the public certificate text
    /// to the NetSuite integration.
    /// </summary>
    public static CertificateMaterial Create(
        string subjectName,
        TimeSpan? lifetime = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectName);
        var validFor = lifetime ?? TimeSpan.FromDays(365);
        // A zero or negative lifetime would give an expiry at or before the start.
        if (validFor <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime), "Certificate lifetime must be positive.");
        }

        using ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP521);
        // Backdated five minutes so the certificate is already valid on hosts whose clocks run
        // slightly behind this one.
        DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        // Counted from the backdated start, so the default 365 days ends five minutes short of a
        // year from now.
        DateTimeOffset notAfter = notBefore.Add(validFor);

        var request = new CertificateRequest(
            subjectName,
            ecdsa,
            HashAlgorithmName.SHA512);

        // Marks an end-entity certificate that cannot act as an issuing authority.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        // Critical usage limits the key to digital signatures, such as signing JWT assertions.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        using X509Certificate2 certificate = request.CreateSelfSigned(notBefore, notAfter);

        return new CertificateMaterial(
            ecdsa.ExportPkcs8PrivateKeyPem(),
            certificate.ExportCertificatePem(),
            certificate.Thumbprint,
            notBefore,
            notAfter);
    }
}
