/*
 * Wraps the NetSuite REST record API for invoices. It reads, searches, creates, updates and
 * deletes records, reads the account's invoice metadata catalog and checks draft invoices against
 * it locally. Every HTTP request goes through the five-argument SendAsync, which gets a bearer
 * token from the shared OAuth2TokenProvider, sends the request through one HttpClient and returns
 * a JsonNode or throws NetSuiteApiException. Field summaries built from the catalog feed the
 * validation overloads, which can also take a cached summary list to skip the catalog request.
 * Batch methods run the single-record calls through RunBatchAsync under a concurrency cap.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Elnonex.Netsuitepackage;

public sealed class NetSuiteInvoiceClient : IDisposable
{
    /// <summary>
    /// Root that every relative record path is resolved against in SendAsync.
    /// </summary>
    readonly Uri apiBaseUri;
    readonly HttpClient httpClient;
    readonly bool ownsHttpClient;
    /// <summary>
    /// Holds the cached access token, so every request from this client reuses it until renewal.
    /// </summary>
    readonly OAuth2TokenProvider tokenProvider;

    /// <summary>
    /// Convenience overload that packs the four credentials into options; every other option keeps
    /// its default.
    /// </summary>
    public NetSuiteInvoiceClient(
        string accountId,
        string clientId,
        string certificateId,
        string privateKeyPem,
        HttpClient? httpClient = null)
        : this(new NetSuiteConnectionOptions
        {
            AccountId = accountId,
            ClientId = clientId,
            CertificateId = certificateId,
            PrivateKeyPem = privateKeyPem
        }, httpClient)
    {
    }

    public NetSuiteInvoiceClient(NetSuiteConnectionOptions options, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        apiBaseUri = options.ApiBaseUri;
        // When no client is passed, one is created here and disposed with this client. The token
        // provider and the API calls then share it. A passed client stays the caller's to dispose.
        ownsHttpClient = httpClient is null;
        this.httpClient = httpClient ?? new HttpClient();
        tokenProvider = new OAuth2TokenProvider(options, this.httpClient);
    }

    /// <summary>
    /// Only a client this instance created is disposed; after that, any request method fails with
    /// ObjectDisposedException from the HttpClient.
    /// </summary>
    public void Dispose()
    {
        if (ownsHttpClient)
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// Probes with a one-record invoice listing. An HTTP error status from either the token
    /// endpoint or the API becomes false, but other exceptions such as network failures, JSON
    /// errors or cancellation still propagate.
    /// </summary>
    public async Task<bool> CheckConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await SendAsync(HttpMethod.Get, "record/v1/invoice?limit=1", null, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (NetSuiteApiException)
        {
            return false;
        }
    }

    public Task<JsonNode> GetInvoiceAsync(
        string invoiceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invoiceId);

        // Escaping keeps the id a single path segment, e.g. "A/1" becomes "A%2F1" instead of
        // adding a segment.
        var path = $"record/v1/invoice/{Uri.EscapeDataString(invoiceId)}";
        return SendAsync(HttpMethod.Get, path, null, cancellationToken);
    }

    public Task<JsonNode> SearchInvoicesAsync(
        string? query = null,
        int limit = 100,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        // Values outside 1..1000 are rejected before any request is sent.
        if (limit is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), "Limit must be between 1 and 1000.");
        }

        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // Example: query "abc def", limit 10, offset 20 gives "limit=10&offset=20&q=abc%20def"; a
        // blank query adds no q parameter.
        var parameters = $"limit={limit}&offset={offset}";
        if (!string.IsNullOrWhiteSpace(query))
        {
            parameters += $"&q={Uri.EscapeDataString(query)}";
        }

        return SendAsync(HttpMethod.Get, $"record/v1/invoice?{parameters}", null, cancellationToken);
    }

    /// <summary>
    /// Returns the NetSuite invoice field definition document for this account.
    /// The REST Record catalog is the account-time representation of the NetSuite
    /// Invoice record, including NetSuite-specific field metadata such as
    /// x-ns-custom-field.
    /// </summary>
    public Task<JsonNode> GetInvoiceMetadataAsync(CancellationToken cancellationToken = default)
    {
        // Uses the overload that sets Accept, asking for the JSON Schema media type instead of the
        // default application/json.
        return SendAsync(
            HttpMethod.Get,
            "record/v1/metadata-catalog/invoice",
            null,
            "application/schema+json",
            cancellationToken);
    }

    /// <summary>
    /// Builds an application-friendly field list from the account-specific catalog.
    /// Standard NetSuite fields are shipped in the account catalog while installed
    /// custom fields appear with x-ns-custom-field: true.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceFieldSummary>> GetInvoiceFieldSummaryAsync(
        CancellationToken cancellationToken = default)
    {
        return await BuildInvoiceFieldSummaryAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task<IReadOnlyList<InvoiceFieldSummary>> BuildInvoiceFieldSummaryAsync(
        CancellationToken cancellationToken)
    {
        var metadata = await GetInvoiceMetadataAsync(cancellationToken).ConfigureAwait(false);
        // Collects the schema's top-level "required" array into an ordinal, case-sensitive set. A
        // missing array gives an empty set and blank names are dropped, but a non-string entry
        // makes GetValue throw.
        var requiredFields = (metadata["required"] as JsonArray)
            ?.Select(item => item?.GetValue<string>())
            .Where(field => !string.IsNullOrWhiteSpace(field))
            .Select(field => field!)
            .ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);
        var properties = metadata["properties"] as JsonObject;

        // Without a "properties" object the catalog yields no fields, so validation then checks
        // only entity and item.
        if (properties is null)
        {
            return [];
        }

        // Each catalog property becomes one summary. Absent keys fall back to nullable true,
        // readOnly false and not custom, so a property whose schema is not an object still appears
        // with those defaults and a null title and type.
        return properties.Select(property =>
        {
            var schema = property.Value as JsonObject;
            var reference = schema?["$ref"]?.GetValue<string>();

            return new InvoiceFieldSummary(
                property.Key,
                schema?["title"]?.GetValue<string>(),
                ReadType(schema?["type"]),
                requiredFields.Contains(property.Key),
                schema?["nullable"]?.GetValue<bool>() ?? true,
                schema?["readOnly"]?.GetValue<bool>() ?? false,
                schema?["x-ns-custom-field"]?.GetValue<bool>() ?? false,
                GetReferenceType(reference));
        }).ToArray();
    }

    /// <summary>
    /// Validates the fields the metadata catalog marks as required, plus the
    /// customer 'entity' field and the 'item' line sublist.
    /// </summary>
    public async Task<InvoiceValidationResult> ValidateInvoiceAsync(
        JsonNode invoice,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        var fields = await GetInvoiceFieldSummaryAsync(cancellationToken).ConfigureAwait(false);
        return await ValidateInvoiceAsync(invoice, fields).ConfigureAwait(false);
    }

    public async Task<InvoiceValidationResult> ValidateInvoiceAsync(
        JsonNode invoice,
        IReadOnlyList<InvoiceFieldSummary> fields)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(fields);

        var errors = new List<string>();

        // A field counts as missing when its key is absent or holds JSON null, since both read
        // back as a null node; the string indexer also requires invoice to be a JSON object.
        foreach (var field in fields.Where(field => field.Required))
        {
            if (invoice[field.FieldId] is null)
            {
                errors.Add($"Invoice field '{field.FieldId}' is marked required by the account metadata but is missing.");
            }
        }

        // This check and the item check run whatever the metadata says, so they apply even with an
        // empty field list.
        if (invoice["entity"] is null)
        {
            errors.Add("Invoice field 'entity' is missing; NetSuite may require the customer being billed.");
        }

        if (invoice["item"] is null)
        {
            errors.Add("Invoice sublist 'item' is missing; NetSuite may require at least one invoice line.");
        }

        // The result carries every error found rather than stopping at the first.
        return new InvoiceValidationResult(errors);
    }

    public Task<InvoiceValidationResult> ValidateInvoiceAsync(
        JsonNode invoice,
        JsonNode cachedFieldsJson)
    {
        ArgumentNullException.ThrowIfNull(cachedFieldsJson);
        // Expects an array in the shape the summaries serialize to, with property names matched
        // regardless of case. A JSON null literal yields null and is rejected below, while
        // malformed content makes the serializer throw JsonException.
        var fields = JsonSerializer.Deserialize<IReadOnlyList<InvoiceFieldSummary>>(
            cachedFieldsJson.ToJsonString(),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        if (fields is null)
        {
            throw new ArgumentException("Cached fields JSON must be a JSON array of invoice field summaries.", nameof(cachedFieldsJson));
        }

        return ValidateInvoiceAsync(invoice, fields);
    }

    /// <summary>
    /// A plain string type is returned as is; an array such as ["string","null"] becomes "string |
    /// null"; anything else gives null.
    /// </summary>
    static string? ReadType(JsonNode? type)
    {
        if (type is JsonValue value && value.TryGetValue<string>(out var typeName))
        {
            return typeName;
        }

        return type is JsonArray array
            ? string.Join(" | ", array.Select(item => item?.GetValue<string>()).Where(item => item is not null))
            : null;
    }

    /// <summary>
    /// Keeps the text after the last slash, e.g.
    /// "/services/rest/record/v1/metadata-catalog/customer" gives "customer". Without a slash the
    /// whole reference is returned.
    /// </summary>
    static string? GetReferenceType(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        var separatorIndex = reference.LastIndexOf('/');
        return separatorIndex < 0 ? reference : reference[(separatorIndex + 1)..];
    }

    public Task<JsonNode> CreateInvoiceAsync(
        JsonNode invoice,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        // If the response body is empty, the caller receives SendAsync's synthesized object, whose
        // "id" comes from the Location header.
        return SendAsync(HttpMethod.Post, "record/v1/invoice", invoice, cancellationToken);
    }

    public Task<JsonNode> UpdateInvoiceAsync(
        string invoiceId,
        JsonNode invoice,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invoiceId);
        ArgumentNullException.ThrowIfNull(invoice);

        var path = $"record/v1/invoice/{Uri.EscapeDataString(invoiceId)}";
        return SendAsync(HttpMethod.Patch, path, invoice, cancellationToken);
    }

    /// <summary>
    /// Deletes the invoice record through the record REST API.
    /// </summary>
    public async Task DeleteInvoiceAsync(
        string invoiceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invoiceId);

        var path = $"record/v1/invoice/{Uri.EscapeDataString(invoiceId)}";
        // The response node is discarded; failures still surface as NetSuiteApiException.
        await SendAsync(HttpMethod.Delete, path, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a finite set of invoices with a bounded concurrency limit,
    /// keeping NetSuite request volume under control.
    /// </summary>
    public Task<IReadOnlyList<InvoiceBatchResult>> CreateInvoicesAsync(
        IEnumerable<JsonNode> invoices,
        int maxConcurrency = 4,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoices);

        // Each operation gets the outer token, so cancelling stops both queued waits and requests
        // in flight.
        return RunBatchAsync(
            invoices,
            item => CreateInvoiceAsync(item, cancellationToken),
            maxConcurrency,
            cancellationToken);
    }

    /// <summary>
    /// Updates a finite set of invoices with the same bounded concurrency model.
    /// </summary>
    public Task<IReadOnlyList<InvoiceBatchResult>> UpdateInvoicesAsync(
        IEnumerable<(string InvoiceId, JsonNode Invoice)> invoices,
        int maxConcurrency = 4,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invoices);

        return RunBatchAsync(
            invoices,
            item => UpdateInvoiceAsync(item.InvoiceId, item.Invoice, cancellationToken),
            maxConcurrency,
            cancellationToken);
    }

    async Task<JsonNode> SendAsync(
        HttpMethod method,
        string relativePath,
        JsonNode? payload,
        CancellationToken cancellationToken)
    {
        // The ordinary record calls all request application/json.
        return await SendAsync(method, relativePath, payload, "application/json", cancellationToken)
            .ConfigureAwait(false);
    }

    async Task<JsonNode> SendAsync(
        HttpMethod method,
        string relativePath,
        JsonNode? payload,
        string accept,
        CancellationToken cancellationToken)
    {
        // Fetched before every request; the provider returns its cached token unless it is near
        // expiry.
        var accessToken = await tokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // Standard URI resolution applies: the base needs a trailing slash, or its last segment is
        // replaced instead of appended to.
        using var request = new HttpRequestMessage(method, new Uri(apiBaseUri, relativePath));

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));

        if (payload is not null)
        {
            request.Content = new StringContent(
                payload.ToJsonString(),
                Encoding.UTF8,
                "application/json");
        }

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that error text can travel in the exception.
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new NetSuiteApiException(response.StatusCode, responseContent);
        }

        if (!string.IsNullOrWhiteSpace(responseContent))
        {
            // A non-blank body must be JSON, or Parse throws JsonException.
            return JsonNode.Parse(responseContent)!;
        }

        // An empty body is replaced by an object that holds the status code, plus the Location
        // header and an id taken from it when present.
        var result = new JsonObject
        {
            ["statusCode"] = (int)response.StatusCode
        };

        if (response.Headers.Location is { } location)
        {
            result["location"] = location.ToString();

            // Example: Location ".../record/v1/invoice/123" has last segment "123", so id is
            // "123"; a trailing slash is skipped because that segment trims to empty.
            var id = location.Segments
                .LastOrDefault(segment => !string.IsNullOrWhiteSpace(segment.Trim('/')))
                ?.Trim('/');

            if (!string.IsNullOrWhiteSpace(id))
            {
                result["id"] = Uri.UnescapeDataString(id);
            }
        }

        return result;
    }

    static async Task<IReadOnlyList<InvoiceBatchResult>> RunBatchAsync<T>(
        IEnumerable<T> items,
        Func<T, Task<JsonNode>> operation,
        int maxConcurrency,
        CancellationToken cancellationToken)
    {
        // Checked when the returned task is awaited, before any item runs.
        if (maxConcurrency < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConcurrency));
        }

        using var gate = new SemaphoreSlim(maxConcurrency);
        // WhenAll enumerates the lazy Select once and starts one task per item immediately. The
        // semaphore then lets at most maxConcurrency of them run the operation at a time, and
        // results keep input order and carry each item's index.
        return await Task.WhenAll(items.Select(async (item, index) =>
        {
            // A cancellation while waiting throws here, before the try, so no slot that was never
            // taken gets released.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return new InvoiceBatchResult(index, await operation(item).ConfigureAwait(false), null);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return new InvoiceBatchResult(index, null, exception);
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);
    }
}
