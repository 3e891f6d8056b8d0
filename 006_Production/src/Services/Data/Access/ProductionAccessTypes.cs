using System.Threading;
using System.Threading.Tasks;

namespace Production.Services.Data.Access;

/// <summary>The ribbon button a Production request came from.</summary>
public enum ProductionEntryPoint
{
    Bcf,
    CheckIn,
}

/// <summary>What the access probe concluded for the signed-in user.</summary>
public enum ProductionAccessKind
{
    NotSignedIn,
    Unverified,
    Granted,
    NoAccess,
    PendingSetup,
}

/// <summary>The category of one probe list query (entitled or pending orgs).</summary>
public enum ProbeListOutcome
{
    Empty,
    NonEmpty,
    Unauthorized,
    Unreachable,
}

/// <summary>Checks whether the current user may use Production.</summary>
public interface IProductionAccessProbe
{
    Task<ProductionAccessKind> CheckAsync(CancellationToken ct);
}

/// <summary>The host surfaces the entry coordinator drives: the showcase and the window.</summary>
public interface IProductionEntrySurfaces
{
    void ShowShowcase(ProductionEntryPoint origin, ProductionAccessKind kind);
    void CloseShowcase();
    void OpenWindow(ProductionEntryPoint origin);
}
