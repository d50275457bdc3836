// Runs the library's jobs against stubs/NetSuiteStub, the in-memory stand-in for NetSuite.
// Against a real account, build the client the same way without the HttpClient argument.
using System.Text.Json.Nodes;
using Elnonex.Netsuitepackage;
using Stubs;

// Runs one client through every invoice job against the in-memory stub. It first makes a key pair
// with a self-signed certificate and registers the public certificate with the stub. The
// certificate ID the stub returns is what the client names when it signs its token requests. Each
// later step reuses the same client and the invoice id from the single create, so the steps have
// to run in this order.
const string accountId = "1234567_SB1";
var pair = CertificateProvisioner.Create("CN=Elnonex example");
var stub = new NetSuiteStub(accountId);
var certificateId = stub.AddCertificate("example-client", pair.PublicCertificatePem);
// The stub is the HttpClient's handler, so every request is answered in memory. The stub refuses
// any host other than the one it derives from accountId, so the stub and the client must be given
// the same account ID.
using var client = new NetSuiteInvoiceClient(accountId, "example-client", certificateId, pair.PrivateKeyPem, new HttpClient(stub));

Console.WriteLine($"Certificate thumbprint: {pair.Thumbprint}");
Console.WriteLine($"Connection check: {await client.CheckConnectionAsync()}");

foreach (var field in await client.GetInvoiceFieldSummaryAsync())
{
    Console.WriteLine($"Field {field.FieldId}: {field.Label}, {field.Type}, required {field.Required}, custom {field.CustomField}, reference {field.ReferenceType ?? "-"}");
}

// The draft has no entity, which the stub's catalog lists as required, so the validation step
// warns about it before entity is added below.
var draft = new JsonObject { ["tranDate"] = "2026-12-01", ["item"] = new JsonObject() };
foreach (var warning in (await client.ValidateInvoiceAsync(draft)).Warnings)
{
    Console.WriteLine($"Draft warning: {warning}");
}

draft["entity"] = new JsonObject { ["id"] = "7" };
var id = (await client.CreateInvoiceAsync(draft))["id"]!.GetValue<string>();
Console.WriteLine($"Created invoice id: {id}");
var update = await client.UpdateInvoiceAsync(id, new JsonObject { ["memo"] = "Paid on receipt" });
Console.WriteLine($"Updated memo: {update.ToJsonString()}");
Console.WriteLine($"Invoice {id} read back: {(await client.GetInvoiceAsync(id)).ToJsonString()}");
Console.WriteLine($"Search for customer 7: {(await client.SearchInvoicesAsync("entity IS 7")).ToJsonString()}");

// The second batch item has neither entity nor tranDate, so it fails while the cloned draft
// succeeds. Each result carries the index of its input.
var batch = await client.CreateInvoicesAsync([draft.DeepClone(), new JsonObject { ["memo"] = "no customer" }]);
foreach (var result in batch)
{
    // Error may be some other exception type, in which case no response body is printed after the
    // message.
    Console.WriteLine(result.Succeeded
        ? $"Batch invoice {result.Index}: created id {result.Response!["id"]}"
        : $"Batch invoice {result.Index} failed: {result.Error!.Message} {(result.Error as NetSuiteApiException)?.ResponseBody}");
}

await client.DeleteInvoiceAsync(id);
Console.WriteLine($"Deleted invoice {id}");
