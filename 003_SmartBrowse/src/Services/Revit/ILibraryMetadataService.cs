/*
 * Extracts RfaPartAtom records for a batch of file paths, with one cancellation token for the
 * whole batch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Revit;

public interface ILibraryMetadataService
{
    Task<IReadOnlyList<RfaPartAtom>> ExtractAsync(
        IReadOnlyList<string> paths,
        CancellationToken ct = default);
}
