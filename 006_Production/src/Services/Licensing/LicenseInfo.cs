namespace Production.Services.Licensing;

/// <summary>What the Settings licence card shows: edition, status and the portal to manage it.</summary>
public interface ILicenseInfoProvider
{
    string EditionLabelKey { get; }
    string StatusLabelKey { get; }
    string PortalUrl { get; }
}

/// <summary>
/// The provider every build registers: it knows no licence, so it says so; it grants nothing.
/// </summary>
public sealed class MockLicenseInfoProvider : ILicenseInfoProvider
{
    public string EditionLabelKey => "ProdSet_EditionUnknown";
    public string StatusLabelKey => "ProdSet_StatusUnverified";
    public string PortalUrl => "https://app.lordador.example/app/account";
}
