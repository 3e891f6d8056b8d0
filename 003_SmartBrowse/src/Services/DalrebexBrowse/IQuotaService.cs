/*
 * Used and limit byte counts, reloaded by calling RefreshAsync.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SmartBrowse.Services.DalrebexBrowse;

public interface IQuotaService
{
    long UsedBytes { get; }
    long LimitBytes { get; }
    Task RefreshAsync(CancellationToken ct = default);
}
