/*
 * Drives NetSuiteInvoiceClient end to end against NetSuiteStub, with a fresh stub and a fresh
 * certificate pair for each test, since xUnit makes a new class instance per test. Connect
 * registers the public certificate under client-1 and then builds a client that signs with the
 * private key. Invoice builds a minimal body, and leaving out entity makes the stub reject it as
 * missing a required field. TokenCounter sits between client and stub to count calls to the token
 * endpoint.
 */
using System.Net;
using System.Text.Json.Nodes;
using Stubs;

namespace Elnonex.Netsuitepackage.Tests;

/// <summary>
/// The jobs that talk to NetSuite, run through the client against the stand-in in stubs/.
/// </summary>
public class NetSuiteInvoiceClientTests
{
    const string AccountId = "1234567_SB1";
    readonly NetSuiteStub stub = new(AccountId);
    readonly CertificateMaterial pair = CertificateProvisioner.Create("CN=Elnonex test");

    /// <summary>
    /// Each call registers the certificate again and gets a new ID. A foreign privateKeyPem still
    /// names that registered ID, so the stub refuses the signature and not the ID. The default
    /// two-minute skew is well under the stub's one-hour tokens.
    /// </summary>
    NetSuiteInvoiceClient Connect(string? privateKeyPem = null, HttpMessageHandler? handler = null, TimeSpan? renewalSkew = null) =>
        new(new NetSuiteConnectionOptions
        {
            AccountId = AccountId,
            ClientId = "client-1",
            CertificateId = stub.AddCertificate("client-1", pair.PublicCertificatePem),
            PrivateKeyPem = privateKeyPem ?? pair.PrivateKeyPem,
            TokenRenewalSkew = renewalSkew ?? TimeSpan.FromMinutes(2)
        }, new HttpClient(handler ?? stub));

    static JsonNode Invoice(string memo, bool withEntity = true) => new JsonObject
    {
        ["entity"] = withEntity ? new JsonObject { ["id"] = "7" } : null,
        ["tranDate"] = "2026-12-01",
        ["memo"] = memo
    };

    [Fact]
    public async Task CheckConnectionAcceptsOnlyTheRegisteredKey()
    {
        // A key from another generated pair fails the stub's signature check, and the test expects
        // false, not an exception.
        var otherKey = CertificateProvisioner.Create("CN=someone else").PrivateKeyPem;

        Assert.True(await Connect().CheckConnectionAsync());
        Assert.False(await Connect(otherKey).CheckConnectionAsync());
    }

    [Fact]
    public async Task DisposeReleasesOnlyAnHttpClientTheClientMadeItself()
    {
        // Built without an HttpClient, this client never reaches the stub. The test only expects
        // it to throw ObjectDisposedException once disposed.
        var owning = new NetSuiteInvoiceClient(AccountId, "client-1", "certificate", pair.PrivateKeyPem);
        owning.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => owning.CheckConnectionAsync());

        var certificateId = stub.AddCertificate("client-1", pair.PublicCertificatePem);
        var given = new HttpClient(stub);
        // Disposing a client built on a given HttpClient must leave that HttpClient usable, which
        // the next client proves by connecting through it.
        new NetSuiteInvoiceClient(AccountId, "client-1", certificateId, pair.PrivateKeyPem, given).Dispose();
        using var client = new NetSuiteInvoiceClient(AccountId, "client-1", certificateId, pair.PrivateKeyPem, given);
        Assert.True(await client.CheckConnectionAsync());
    }

    [Fact]
    public async Task TokenIsCachedUntilItNearsExpiry()
    {
        var counter = new TokenCounter(stub);
        var client = Connect(handler: counter);
        await client.CheckConnectionAsync();
        await client.SearchInvoicesAsync();
        await client.GetInvoiceMetadataAsync();
        // Three calls on one client share one access token, so only one token request is counted.
        Assert.Equal(1, counter.TokenRequests);

        var renewing = new TokenCounter(stub);
        // With a two-hour skew and the stub's 3600-second tokens, each new token already counts as
        // near expiry. Each of the two checks therefore fetches its own token, giving 2.
        client = Connect(handler: renewing, renewalSkew: TimeSpan.FromHours(2));
        await client.CheckConnectionAsync();
        await client.CheckConnectionAsync();
        Assert.Equal(2, renewing.TokenRequests);
    }

    [Fact]
    public async Task CreateUpdateGetAndDelete()
    {
        var client = Connect();

        // The stub numbers invoices from 1 per stub, and the created object carries that id.
        var created = await client.CreateInvoiceAsync(Invoice("first"));
        var id = created["id"]!.GetValue<string>();
        Assert.Equal("first", (await client.GetInvoiceAsync(id))["memo"]!.GetValue<string>());

        await client.UpdateInvoiceAsync(id, new JsonObject { ["memo"] = "changed" });
        var updated = await client.GetInvoiceAsync(id);
        Assert.Equal("changed", updated["memo"]!.GetValue<string>());
        // The patch sent only memo, and the stub overwrites just the fields it is given, so entity
        // must survive.
        Assert.Equal("7", updated["entity"]!["id"]!.GetValue<string>());

        await client.DeleteInvoiceAsync(id);
        var error = await Assert.ThrowsAsync<NetSuiteApiException>(() => client.GetInvoiceAsync(id));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        // The stub's 404 detail names the missing id, so the response body must contain it.
        Assert.Contains(id, error.ResponseBody);
    }

    [Fact]
    public async Task SearchPagesAndFilters()
    {
        var client = Connect();
        foreach (var memo in new[] { "a", "b", "a" })
        {
            await client.CreateInvoiceAsync(Invoice(memo));
        }

        // With invoices 1 to 3, a limit of 2 gives count 2 and hasMore true, because 0+2 < 3.
        // Offset 2 gives count 1 and hasMore false, because 2+1 = 3.
        var first = await client.SearchInvoicesAsync(limit: 2);
        var last = await client.SearchInvoicesAsync(limit: 2, offset: 2);
        // The stub strips the quotes and compares memo text exactly, so "a" matches ids 1 and 3.
        var filtered = await client.SearchInvoicesAsync("memo IS \"a\"");

        Assert.Equal([2, 1], new[] { first["count"]!.GetValue<int>(), last["count"]!.GetValue<int>() });
        Assert.True(first["hasMore"]!.GetValue<bool>());
        Assert.False(last["hasMore"]!.GetValue<bool>());
        Assert.Equal(3, last["totalResults"]!.GetValue<int>());
        Assert.Equal(["1", "3"], filtered["items"]!.AsArray().Select(item => item!["id"]!.GetValue<string>()));
        // A limit of 1001 is one over the stub's cap and a negative offset is refused by the stub,
        // but the test expects ArgumentOutOfRangeException, not NetSuiteApiException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.SearchInvoicesAsync(limit: 1001));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.SearchInvoicesAsync(offset: -1));
    }

    [Fact]
    public async Task FieldSummaryMapsTheCatalog()
    {
        var fields = (await Connect().GetInvoiceFieldSummaryAsync()).ToDictionary(field => field.FieldId);

        // The expected reference type "customer" is the last segment of entity's $ref in the
        // stub's catalog, and memo's type array is expected joined as "string | null".
        Assert.Equal(new InvoiceFieldSummary("entity", "Customer", "object", true, true, false, false, "customer"), fields["entity"]);
        Assert.Equal(new InvoiceFieldSummary("tranDate", "Date", "string", true, false, false, false, null), fields["tranDate"]);
        Assert.Equal("string | null", fields["memo"].Type);
        Assert.True(fields["id"].ReadOnly);
        Assert.True(fields["custbody_region"].CustomField);
    }

    [Fact]
    public async Task ValidateWithLiveMetadataWarnsAboutRequiredFields()
    {
        // The body has entity and item but lacks tranDate, the catalog's other required field, so
        // exactly one warning naming tranDate is expected.
        var invoice = new JsonObject { ["entity"] = new JsonObject { ["id"] = "7" }, ["item"] = new JsonObject() };

        var result = await Connect().ValidateInvoiceAsync(invoice);

        Assert.Contains("'tranDate'", Assert.Single(result.Warnings));
    }

    [Fact]
    public async Task BatchesKeepInputOrderAndCarryEachError()
    {
        var client = Connect();

        // The middle invoice has no entity, so the stub answers 400. The results must still come
        // back in input order even with two requests in flight.
        var created = await client.CreateInvoicesAsync([Invoice("a"), Invoice("b", withEntity: false), Invoice("c")], maxConcurrency: 2);
        var ids = created.Where(result => result.Succeeded).Select(result => result.Response!["id"]!.GetValue<string>()).ToArray();
        // ids holds the invoices made from "a" and "c". Invoice 999 does not exist in the stub, so
        // the middle update gets a 404 while the other two succeed.
        var updated = await client.UpdateInvoicesAsync([(ids[0], Invoice("x")), ("999", Invoice("y")), (ids[1], Invoice("z"))]);

        Assert.Equal([0, 1, 2], created.Select(result => result.Index));
        Assert.Equal([true, false, true], created.Select(result => result.Succeeded));
        Assert.Equal(HttpStatusCode.BadRequest, Assert.IsType<NetSuiteApiException>(created[1].Error).StatusCode);
        Assert.Equal([true, false, true], updated.Select(result => result.Succeeded));
        // ids[1] is the invoice created from "c", which the third update patched to memo "z".
        Assert.Equal("z", (await client.GetInvoiceAsync(ids[1]))["memo"]!.GetValue<string>());
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.CreateInvoicesAsync([Invoice("a")], maxConcurrency: 0));
    }

    /// <summary>
    /// Counts requests whose path ends in /token and passes every request on unchanged. Interlocked
    /// keeps the count correct when requests run concurrently.
    /// </summary>
    sealed class TokenCounter(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        public int TokenRequests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("/token"))
            {
                Interlocked.Increment(ref TokenRequests);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
