// A stand-in for NetSuite's REST web services, used by the tests and the example; it is not NetSuite.
// It serves one account's host: OAuth 2.0 client credentials with ES512 JWT assertions signed by a
// registered certificate, invoices held in memory, and a small invoice metadata catalog of its own.
using System.Buffers.Text;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace Stubs;

public sealed class NetSuiteStub : HttpMessageHandler
{
    const string Catalog = """
        {
          "type": "object",
          "properties": {
            "id": { "title": "Internal ID", "type": "string", "readOnly": true },
            "entity": { "title": "Customer", "type": "object", "$ref": "/services/rest/record/v1/metadata-catalog/customer" },
            "tranDate": { "title": "Date", "type": "string", "format": "date", "nullable": false },
            "memo": { "title": "Memo", "type": ["string", "null"] },
            "item": { "title": "Items", "type": "object" },
            "custbody_region": { "title": "Region", "type": "string", "x-ns-custom-field": true }
          },
          "required": ["entity", "tranDate"]
        }
        """;

    static readonly string[] RequiredFields = JsonNode.Parse(Catalog)!["required"]!.AsArray()
        .Select(field => field!.GetValue<string>())
        .ToArray();

    readonly object gate = new();
    readonly string host;
    readonly Dictionary<string, (string ClientId, ECDsa Key)> certificates = [];
    readonly Dictionary<string, DateTimeOffset> tokens = [];
    readonly SortedDictionary<int, JsonObject> invoices = [];
    int lastId;

    public NetSuiteStub(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        host = $"{accountId.Replace('_', '-').ToLowerInvariant()}.suitetalk.api.netsuite.com";
    }

    /// <summary>
    /// Registers a client's public certificate, as pasting it into the account's integration does,
    /// and returns the certificate ID that the client's JWT header names.
    /// </summary>
    public string AddCertificate(string clientId, string publicCertificatePem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        using var certificate = X509Certificate2.CreateFromPem(publicCertificatePem);
        var key = certificate.GetECDsaPublicKey()
            ?? throw new ArgumentException("The certificate holds no EC public key.", nameof(publicCertificatePem));
        var certificateId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (gate)
        {
            certificates[certificateId] = (clientId, key);
        }

        return certificateId;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var uri = request.RequestUri!;
        if (!string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpRequestException($"No such host is known: {uri.Host}");
        }

        var body = request.Content is null
            ? string.Empty
            : await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var path = uri.AbsolutePath.StartsWith("/services/rest/") ? uri.AbsolutePath["/services/rest/".Length..] : uri.AbsolutePath;

        lock (gate)
        {
            if (path == "auth/oauth2/v1/token" && request.Method == HttpMethod.Post)
            {
                return IssueToken(HttpUtility.ParseQueryString(body));
            }

            if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token }
                || !tokens.TryGetValue(token, out var expiresAt)
                || expiresAt <= DateTimeOffset.UtcNow)
            {
                return Error(HttpStatusCode.Unauthorized, "A valid bearer access token is required.");
            }

            if (path == "record/v1/metadata-catalog/invoice" && request.Method == HttpMethod.Get)
            {
                return request.Headers.Accept.Any(type => type.MediaType == "application/schema+json")
                    ? Json(HttpStatusCode.OK, JsonNode.Parse(Catalog)!)
                    : Error(HttpStatusCode.NotAcceptable, "The catalog is served as application/schema+json.");
            }

            if (path == "record/v1/invoice")
            {
                if (request.Method == HttpMethod.Get)
                {
                    return Search(HttpUtility.ParseQueryString(uri.Query));
                }

                if (request.Method == HttpMethod.Post)
                {
                    return Create(ParseObject(body));
                }
            }

            if (path.StartsWith("record/v1/invoice/") && int.TryParse(path["record/v1/invoice/".Length..], out var id))
            {
                if (!invoices.TryGetValue(id, out var invoice))
                {
                    return Error(HttpStatusCode.NotFound, $"Invoice {id} does not exist.");
                }

                if (request.Method == HttpMethod.Get)
                {
                    return Json(HttpStatusCode.OK, invoice.DeepClone());
                }

                if (request.Method == HttpMethod.Patch && ParseObject(body) is { } changes)
                {
                    foreach (var (field, value) in changes)
                    {
                        invoice[field] = value?.DeepClone();
                    }

                    return Stored(id);
                }

                if (request.Method == HttpMethod.Delete)
                {
                    invoices.Remove(id);
                    return new HttpResponseMessage(HttpStatusCode.NoContent);
                }
            }

            return Error(HttpStatusCode.NotFound, $"No {request.Method} resource at {path}.");
        }
    }

    HttpResponseMessage IssueToken(NameValueCollection form)
    {
        if (form["grant_type"] != "client_credentials"
            || form["client_assertion_type"] != "urn:ietf:params:oauth:client-assertion-type:jwt-bearer")
        {
            return Error(HttpStatusCode.BadRequest, "unsupported_grant_type");
        }

        var parts = (form["client_assertion"] ?? string.Empty).Split('.');
        JsonObject? header = null, claims = null;
        byte[] signature = [];
        try
        {
            if (parts.Length == 3)
            {
                header = ParseObject(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[0])));
                claims = ParseObject(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])));
                signature = Base64Url.DecodeFromChars(parts[2]);
            }
        }
        catch (FormatException)
        {
        }

        if (header is null || claims is null)
        {
            return Error(HttpStatusCode.BadRequest, "invalid_request: the client assertion is not a JWT.");
        }

        // This stub accepts only ES512 and checks only alg, kid, iss, aud and exp. NetSuite also
        // requires scope and iat claims in the assertion, which are ignored here.
        if (header["alg"]?.ToString() != "ES512"
            || !certificates.TryGetValue(header["kid"]?.ToString() ?? string.Empty, out var certificate)
            || !certificate.Key.VerifyData(
                Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"),
                signature,
                HashAlgorithmName.SHA512,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            || claims["iss"]?.ToString() != certificate.ClientId
            || claims["aud"]?.ToString() != $"https://{host}/services/rest/auth/oauth2/v1/token"
            || claims["exp"] is not JsonValue exp
            || !exp.TryGetValue<long>(out var expiresAt)
            || expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return Error(HttpStatusCode.Unauthorized, "invalid_client: the client assertion was refused.");
        }

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        tokens[token] = DateTimeOffset.UtcNow.AddSeconds(3600);
        return Json(HttpStatusCode.OK, new JsonObject
        {
            ["access_token"] = token,
            ["token_type"] = "bearer",
            ["expires_in"] = 3600
        });
    }

    HttpResponseMessage Search(NameValueCollection query)
    {
        if (!int.TryParse(query["limit"] ?? "1000", out var limit) || limit is < 1 or > 1000
            || !int.TryParse(query["offset"] ?? "0", out var offset) || offset < 0)
        {
            return Error(HttpStatusCode.BadRequest, "limit must be 1 to 1000 and offset not negative.");
        }

        IEnumerable<KeyValuePair<int, JsonObject>> matches = invoices;
        if (query["q"] is { } q)
        {
            // Only a single "field IS value" condition with an exact text match is understood, and
            // any other query gets a 400. NetSuite's record query also supports other operators,
            // such as CONTAIN, and joins conditions with AND or OR.
            var condition = Regex.Match(q, "^\\s*(\\w+)\\s+IS\\s+\"?(.*?)\"?\\s*$");
            if (!condition.Success)
            {
                return Error(HttpStatusCode.BadRequest, $"Unsupported query: {q}");
            }

            matches = matches.Where(entry => Text(entry.Value[condition.Groups[1].Value]) == condition.Groups[2].Value);
        }

        var ids = matches.Select(entry => entry.Key).ToList();
        var page = ids.Skip(offset).Take(limit).ToList();
        // The page holds bare ids and no links, whereas NetSuite's collection responses also carry
        // links for the page and for each item.
        return Json(HttpStatusCode.OK, new JsonObject
        {
            ["count"] = page.Count,
            ["hasMore"] = offset + page.Count < ids.Count,
            ["items"] = new JsonArray(page.Select(id => (JsonNode)new JsonObject { ["id"] = id.ToString() }).ToArray()),
            ["offset"] = offset,
            ["totalResults"] = ids.Count
        });
    }

    HttpResponseMessage Create(JsonObject? invoice)
    {
        if (invoice is null)
        {
            return Error(HttpStatusCode.BadRequest, "The body must be a JSON object.");
        }

        var missing = RequiredFields.Where(field => invoice[field] is null).ToArray();
        if (missing.Length > 0)
        {
            return Error(HttpStatusCode.BadRequest, $"Missing required fields: {string.Join(", ", missing)}.");
        }

        var id = ++lastId;
        invoice["id"] = id.ToString();
        invoices[id] = invoice;
        return Stored(id);
    }

    HttpResponseMessage Stored(int id)
    {
        var response = new HttpResponseMessage(HttpStatusCode.NoContent);
        response.Headers.Location = new Uri($"https://{host}/services/rest/record/v1/invoice/{id}");
        return response;
    }

    static string? Text(JsonNode? node) => node is JsonObject reference ? Text(reference["id"]) : node?.ToString();

    static JsonObject? ParseObject(string text)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static HttpResponseMessage Json(HttpStatusCode status, JsonNode body) => new(status)
    {
        Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
    };

    static HttpResponseMessage Error(HttpStatusCode status, string detail) => Json(status, new JsonObject
    {
        ["status"] = (int)status,
        ["title"] = status.ToString(),
        ["detail"] = detail
    });
}
