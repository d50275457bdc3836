/*
 * Holds the account, client, key and certificate settings, and derives the REST base and token
 * endpoints from the account id.
 */
namespace Elnonex.Netsuitepackage;

public sealed class NetSuiteConnectionOptions
{
    public required string AccountId { get; init; }

    public required string ClientId { get; init; }

    public required string PrivateKeyPem { get; init; }

    public required string CertificateId { get; init; }

    public string Scope { get; init; } = "REST_WEBSERVICES";

    public TimeSpan TokenRenewalSkew { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Underscores become hyphens and letters lowercase, so account 123456_SB1 gives host label
    /// 123456-sb1.
    /// </summary>
    internal Uri ApiBaseUri => new(
        $"https://{AccountId.Replace('_', '-').ToLowerInvariant()}.suitetalk.api.netsuite.com/services/rest/");

    /// <summary>
    /// The base ends in a slash, so this path resolves under services/rest/.
    /// </summary>
    internal Uri TokenUri => new(ApiBaseUri, "auth/oauth2/v1/token");
}
