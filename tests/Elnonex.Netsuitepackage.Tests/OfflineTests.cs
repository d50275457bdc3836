/*
 * Checks the jobs that need no NetSuite host: making the certificate pair, and validating a body
 * against a fixed field list. That list is given either as records or as the JSON they serialize
 * to. The client is built without an HttpClient. The certificate test checks that the key and
 * certificate match each other and the reported thumbprint and dates. The validation tests pin
 * both the number and the order of the warnings.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Elnonex.Netsuitepackage.Tests;

/// <summary>
/// The jobs that need no server: the certificate pair and validation against given fields.
/// </summary>
public class OfflineTests
{
    static readonly InvoiceFieldSummary[] Fields =
    [
        new("tranDate", "Date", "string", true, false, false, false, null),
        new("subsidiary", "Subsidiary", "object", true, false, false, false, "subsidiary"),
        new("memo", "Memo", "string | null", false, true, false, false, null)
    ];

    readonly NetSuiteInvoiceClient client = new("1234567_SB1", "client", "certificate", "unused");

    [Fact]
    public void CreateMakesAP521KeyAndItsCertificate()
    {
        var lifetime = TimeSpan.FromDays(30);
        var material = CertificateProvisioner.Create("CN=Elnonex test", lifetime);

        using var key = ECDsa.Create();
        key.ImportFromPem(material.PrivateKeyPem);
        using var certificate = X509Certificate2.CreateFromPem(material.PublicCertificatePem);
        using var publicKey = certificate.GetECDsaPublicKey()!;
        var data = Encoding.UTF8.GetBytes("header.claims");

        // A 521-bit key is the P-521 curve. Signing with the private key and verifying with the
        // certificate's public key shows that the two belong to one pair.
        Assert.Equal(521, key.KeySize);
        Assert.Equal(certificate.Thumbprint, material.Thumbprint);
        Assert.Equal(material.NotBefore.UtcDateTime, certificate.NotBefore.ToUniversalTime(), TimeSpan.FromSeconds(1));
        Assert.Equal(material.NotAfter.UtcDateTime, certificate.NotAfter.ToUniversalTime(), TimeSpan.FromSeconds(1));
        // The reported dates must differ by exactly the requested 30 days, while the certificate's
        // own dates may drift by up to a second from them.
        Assert.Equal(lifetime, material.NotAfter - material.NotBefore);
        Assert.True(publicKey.VerifyData(data, key.SignData(data, HashAlgorithmName.SHA512), HashAlgorithmName.SHA512));
        // A blank subject and a zero lifetime must both be refused.
        Assert.ThrowsAny<ArgumentException>(() => CertificateProvisioner.Create(" "));
        Assert.Throws<ArgumentOutOfRangeException>(() => CertificateProvisioner.Create("CN=x", TimeSpan.Zero));
    }

    [Fact]
    public async Task ValidateAgainstFieldsWarnsAboutMissingAndNullFields()
    {
        // tranDate is present but null and subsidiary is absent. entity and item are missing too
        // and are warned about even though Fields does not list them, giving four warnings in the
        // order tranDate, subsidiary, entity, item.
        var draft = JsonNode.Parse("""{"tranDate": null, "memo": "draft"}""")!;
        var complete = JsonNode.Parse("""{"tranDate": "2026-12-01", "subsidiary": {"id": "1"}, "entity": {"id": "7"}, "item": {"items": []}}""")!;

        var warnings = (await client.ValidateInvoiceAsync(draft, Fields)).Warnings;

        Assert.Equal(4, warnings.Count);
        Assert.Contains("'tranDate'", warnings[0]);
        Assert.Contains("'subsidiary'", warnings[1]);
        Assert.Contains("'entity'", warnings[2]);
        Assert.Contains("'item'", warnings[3]);
        Assert.False((await client.ValidateInvoiceAsync(complete, Fields)).HasWarnings);
    }

    [Fact]
    public async Task ValidateAgainstCachedJsonMatchesTheFieldList()
    {
        var draft = JsonNode.Parse("""{"memo": "draft"}""")!;
        // Serializing with web defaults gives camelCase names, and that JSON must produce the same
        // warnings as the records themselves.
        var cached = JsonSerializer.SerializeToNode(Fields, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        var fromList = await client.ValidateInvoiceAsync(draft, Fields);
        var fromCache = await client.ValidateInvoiceAsync(draft, cached);

        Assert.Equal(fromList.Warnings, fromCache.Warnings);
        // A JSON null as the field list must throw an ArgumentException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => client.ValidateInvoiceAsync(draft, JsonNode.Parse("null")!));
    }
}
