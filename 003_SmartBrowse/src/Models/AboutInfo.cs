namespace SmartBrowse.Models;

/// <summary>
/// Company / product metadata for the About screen.
/// </summary>
public sealed record AboutInfo(
    string BrandName,
    string Tagline,
    string WebsiteUrl,
    string SupportEmail,
    string ContactEmail,
    string LinkedInUrl,
    string Address,
    string Copyright,
    string PrivacyUrl)
{
    /// <summary>
    /// Both init-only properties stay null unless set in an initializer.
    /// </summary>
    public string SsoLandingUrl { get; init; }

    public string ProfileEditUrl { get; init; }
}
