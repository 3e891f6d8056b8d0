using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Production.Models;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Revit;

/// <summary>What Production asks of Revit: captures, selection, replay and the exchange frame.</summary>
public interface IRevitViewpointService
{
    bool HasActiveDocument { get; }
    string? ActiveRevitVersion { get; }
    string? ActiveDocumentName { get; }
    Task<CaptureResult> CaptureActiveViewAsync(CancellationToken ct);
    Task<LinkedSelection> GetSelectionAsync(CancellationToken ct);
    Task<ShowResult> ShowViewpointAsync(BcfViewpoint viewpoint, ViewpointExtras extras, bool alignCamera, CancellationToken ct);
    /// <summary>
    /// A null kind is a normal answer, distinct from a faulted task.
    /// </summary>
    Task<ExchangeFrameKind?> ReadExchangeFrameAsync(CancellationToken ct);
    Task<bool> WriteExchangeFrameAsync(ExchangeFrameKind kind, CancellationToken ct);
    Task<IReadOnlyCollection<string>> ExistingViewsAsync(IReadOnlyList<string> viewUniqueIds, CancellationToken ct);
}
