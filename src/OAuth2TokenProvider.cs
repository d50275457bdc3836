/*
 * Obtains and caches OAuth 2.0 access tokens for NetSuite through the client-credentials grant
 * with a signed JWT client assertion. GetAccessTokenAsync returns the cached token while it stays
 * valid beyond the renewal skew. Otherwise it takes a single-entry lock, checks again, builds a
 * fresh assertion and posts it to the token endpoint. The new token and its expiry replace the
 * cached state for later callers.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Elnonex.Netsuitepackage;

sealed class OAuth2TokenProvider
{
    readonly NetSuiteConnectionOptions options;
    readonly HttpClient httpClient;
    /// <summary>
    /// Single-entry lock so that concurrent callers send at most one token request at a time.
    /// </summary>
    readonly SemaphoreSlim tokenLock = new(1, 1);
    /// <summary>
    /// Null until the first successful request; after that it is only replaced, never cleared.
    /// </summary>
    TokenState? token;

    public OAuth2TokenProvider(NetSuiteConnectionOptions options, HttpClient httpClient)
    {
        this.options = options;
        this.httpClient = httpClient;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock. Example: with a 60-second skew, a token with 30 seconds left
        // counts as expired and is renewed.
        if (token is { } current && current.ExpiresAt > DateTimeOffset.UtcNow.Add(options.TokenRenewalSkew))
        {
            return current.AccessToken;
        }

        await tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checking again under the lock lets a caller that queued behind a refresh pick up the
            // token just stored instead of requesting another.
            if (token is { } cached && cached.ExpiresAt > DateTimeOffset.UtcNow.Add(options.TokenRenewalSkew))
            {
                return cached.AccessToken;
            }

            var assertion = CreateClientAssertion();
            using var request = new HttpRequestMessage(HttpMethod.Post, options.TokenUri);
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_assertion_type"] = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer",
                ["client_assertion"] = assertion
            });

            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new NetSuiteApiException(response.StatusCode, content);
            }

            using var document = JsonDocument.Parse(content);
            var accessToken = document.RootElement.GetProperty("access_token").GetString();
            // A response without expires_in is treated as valid for one hour.
            var expiresInSeconds = document.RootElement.TryGetProperty("expires_in", out var expiresIn)
                ? expiresIn.GetInt32()
                : 3600;

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new InvalidOperationException("NetSuite returned an empty access token.");
            }

            // Expiry is counted from when the response was read, not from when the request was
            // sent.
            token = new TokenState(
                accessToken,
                DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds));

            return accessToken;
        }
        finally
        {
            tokenLock.Release();
        }
    }

    /// <summary>
    /// Builds a new assertion for every token request. It imports the PEM key each time, is valid
    /// for five minutes and carries a random jti so each one is unique. ES512 means ECDSA with
    /// SHA-512, matching the hash used below, and the PEM must hold an EC key for ImportFromPem to
    /// succeed.
    /// </summary>
    string CreateClientAssertion()
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(options.PrivateKeyPem);

        var header = new Dictionary<string, object?>
        {
            ["alg"] = "ES512",
            ["typ"] = "JWT",
            ["kid"] = options.CertificateId
        };

        var issuedAt = DateTimeOffset.UtcNow;
        var claims = new Dictionary<string, object?>
        {
            ["iss"] = options.ClientId,
            ["scope"] = options.Scope,
            ["aud"] = options.TokenUri.ToString(),
            ["iat"] = issuedAt.ToUnixTimeSeconds(),
            ["exp"] = issuedAt.AddMinutes(5).ToUnixTimeSeconds(),
            ["jti"] = Guid.NewGuid().ToString("N")
        };

        var encodedHeader = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(header));
        var encodedClaims = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signingInput = $"{encodedHeader}.{encodedClaims}";
        // JWS expects the fixed-length concatenation of r and s as the signature, so that format
        // is stated explicitly.
        var signature = key.SignData(
            Encoding.UTF8.GetBytes(signingInput),
            HashAlgorithmName.SHA512,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return $"{signingInput}.{Base64UrlEncode(signature)}";
    }

    /// <summary>
    /// JWT segments use base64url without padding: "+" becomes "-", "/" becomes "_" and trailing
    /// "=" characters are removed.
    /// </summary>
    static string Base64UrlEncode(ReadOnlySpan<byte> value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    sealed record TokenState(string AccessToken, DateTimeOffset ExpiresAt);
}
