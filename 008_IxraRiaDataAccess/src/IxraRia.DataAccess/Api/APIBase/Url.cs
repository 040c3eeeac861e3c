namespace IxraRia.DataAccess.Api.APIBase;

/// <summary>
/// A server address built from its parts: <c>{Protocol}://[{SubDomain}.]{Host}[:{Port}]/{Path}</c>.
/// An empty sub-domain is left out; the port is left out when it is the protocol's default.
/// </summary>
public class Url
{
    private string _host = string.Empty;
    private string? _configuredHost;

    public string Protocol { get; set; } = "https";

    /// <summary>
    /// The host. The first host set is the configured one: clearing the host (an empty value) goes back to it.
    /// </summary>
    public string Host
    {
        get => string.IsNullOrEmpty(_host) ? _configuredHost ?? string.Empty : _host;
        set
        {
            if (string.IsNullOrEmpty(_configuredHost))
            {
                _configuredHost = value;
            }

            _host = value;
        }
    }

    public int Port { get; set; }

    public string Path { get; set; } = string.Empty;

    public string SubDomain { get; set; } = string.Empty;

    /// <summary>The API address, without a trailing slash, e.g. <c>https://firm.lannetec.com/api</c>.</summary>
    public string Full => string.IsNullOrEmpty(Path) ? Base : $"{Base}/{Path.Trim('/')}";

    /// <summary>The site root with a trailing slash, e.g. <c>https://firm.lannetec.com/</c>.</summary>
    public string Root => Base + "/";

    /// <summary>The site root without a trailing slash.</summary>
    public string Base => $"{Protocol}://{HostName}{PortPart}";

    /// <summary>The web app's origin, without the port.</summary>
    public string AppNoPort => $"{Protocol}://{HostName}";

    private string HostName => string.IsNullOrEmpty(SubDomain) ? Host : $"{SubDomain}.{Host}";

    private string PortPart => Port <= 0 || IsDefaultPort ? string.Empty : $":{Port}";

    private bool IsDefaultPort =>
        (Port == 443 && string.Equals(Protocol, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        || (Port == 80 && string.Equals(Protocol, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase));

    public override string ToString() => Full;
}
