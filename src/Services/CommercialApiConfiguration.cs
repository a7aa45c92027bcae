/*
 * Holds the commercial API endpoint read from an environment variable, and accepts it only as an
 * absolute HTTPS URI with no user info. The factory picks the HTTP client when that check passes
 * and a disconnected client otherwise, so a missing or malformed setting never causes an
 * exception.
 */
namespace LPGuardians.Services;

/// <summary>
/// Configuration minimale du client commercial. Aucun secret n'est stocké ici.
/// </summary>
public sealed class CommercialApiConfiguration
{
    public string Endpoint { get; init; } = string.Empty;

    /// <summary>
    /// An unset variable leaves Endpoint empty, which fails the URI check below.
    /// </summary>
    public static CommercialApiConfiguration FromEnvironment() => new()
    {
        Endpoint = Environment.GetEnvironmentVariable("LP_GUARDIANS_COMMERCIAL_API_URL") ?? string.Empty
    };

    public bool HasSecureEndpoint
    {
        get
        {
            return TryGetSecureEndpoint(out _);
        }
    }

    /// <summary>
    /// Rejects relative URIs, any scheme other than https (compared case-insensitively), and URIs
    /// carrying credentials such as user:pass@host. endpoint stays null on every rejection.
    /// </summary>
    public bool TryGetSecureEndpoint(out Uri? endpoint)
    {
        endpoint = null;
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out Uri? candidate)) return false;
        if (!string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrEmpty(candidate.UserInfo)) return false;
        endpoint = candidate;
        return true;
    }
}

public static class CommercialApiClientFactory
{
    public static ICommercialApiClient Create(CommercialApiConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        return configuration.HasSecureEndpoint
            ? new HttpCommercialApiClient(configuration)
            : new DisconnectedCommercialApiClient();
    }
}
