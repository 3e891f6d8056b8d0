using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.Services.Cloud;

/// <summary>Detalle + comentarios de la familia activa. Solo lectura.</summary>
public interface IFamilyDetailClient
{
    /// <summary>None -> NotFound; error de transporte -> Offline.</summary>
    Task<CloudResult<FamilyDetail>> GetDetailAsync(string familyId, CancellationToken ct = default);

    /// <summary>Comentarios aplanados (respuestas dentro de su hilo), paginados por cursor.</summary>
    Task<CloudResult<CommentPage>> GetCommentsAsync(string familyId, string? cursor, CancellationToken ct = default);
}
