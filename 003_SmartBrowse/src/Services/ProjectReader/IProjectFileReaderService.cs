/*
 * Reads the families of the .rvt file at the given path, returning an OpenSourceProjectResult.
 */
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;

namespace SmartBrowse.Services.ProjectReader;

public interface IProjectFileReaderService
{
    Task<OpenSourceProjectResult> ReadFamiliesAsync(
        string rvtFilePath,
        CancellationToken ct = default);
}
