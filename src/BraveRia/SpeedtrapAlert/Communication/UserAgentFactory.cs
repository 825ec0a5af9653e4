namespace BraveRia.SpeedtrapAlert.Communication;

/// <summary>
/// Makes the User-Agent value of the app's requests: the product token, then a comment with the status and, when
/// asked for, the platform, e.g. "SpeedtrapAlert/1.0 (s0; Unix 6.1.0.0)".
/// </summary>
public class UserAgentFactory
{
    private readonly string _Product;
    private readonly string _Version;

    /// <summary>
    /// Product and version must be HTTP tokens (no spaces).
    /// </summary>
    public UserAgentFactory(string product, string version)
    {
        _Product = product;
        _Version = version;
    }

    /// <summary>
    /// Sent with every request; the About screen's unlock sets 2.
    /// </summary>
    public int Status { get; set; }

    public string Create(bool withPlatform) =>
        $"{_Product}/{_Version} (s{Status}{(withPlatform ? "; " + Environment.OSVersion.VersionString : "")})";
}
