using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.Services.Cloud;

/// <summary>
/// Community publishing of the author's own families, from the first submission to withdrawal or
/// deletion.
/// </summary>
public interface ICommunityContributionsClient
{
    /// <summary>
    /// Todos los envíos del autor (cualquier estado). Cada fila es el tramo ABIERTO más reciente
    /// de su familia. Nunca lanza.
    /// </summary>
    Task<IReadOnlyList<CommunityContribution>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Estadísticas de una aportación en el periodo indicado. Excepción si falla el transporte.
    /// </summary>
    Task<CommunityStats> GetStatsAsync(StatsPeriod period, string familyId, CancellationToken ct = default);

    /// <summary>
    /// El único punto que entrega una familia a revisión pública.
    /// 412 -> NoAssets(Missing); 403 sin proyecto -> NoProject; si no -> Error con el mensaje del servidor.
    /// </summary>
    Task<StagedStart> StartFirstPublicationAsync(CommunityPublishDetails details, CancellationToken ct = default);

    /// <summary>
    /// Desde cualquier aportación Draft, aprobada o no, propia o no (el proyecto incluye a los
    /// miembros "Lector" a propósito). 412 MissingAssets -> NoAssets.
    /// </summary>
    Task<StagedStart> StartSubmissionAsync(string familyId, string revitVersion, string changelog, bool replacesImages, bool replacesDocuments, CancellationToken ct = default);

    /// <summary>
    /// 413 TooLarge; 415 BadExtension; otro -> Error.
    /// </summary>
    Task<PresignedFile> PresignFileAsync(string submissionId, UploadFileSpec file, CancellationToken ct = default);

    /// <summary>
    /// Call after the presigned upload of that file has finished.
    /// </summary>
    Task ConfirmFileAsync(string submissionId, string fileId, CancellationToken ct = default);

    /// <summary>
    /// Drops a file that was already added to the open submission.
    /// </summary>
    Task RemoveFileAsync(string submissionId, string fileId, CancellationToken ct = default);

    /// <summary>
    /// Sends the open submission, with its confirmed files, to review.
    /// </summary>
    Task SubmitAsync(string submissionId, CancellationToken ct = default);

    /// <summary>
    /// Abandons the open submission without sending it.
    /// </summary>
    Task CancelSubmissionAsync(string submissionId, CancellationToken ct = default);

    /// <summary>
    /// Applies a patch of details to the family outside the submission flow.
    /// </summary>
    Task UpdateDetailsAsync(string familyId, DetailsPatch patch, CancellationToken ct = default);

    /// <summary>
    /// Withdraws a published family; RepublishAsync makes it public again.
    /// </summary>
    Task WithdrawAsync(string familyId, CancellationToken ct = default);

    Task RepublishAsync(string familyId, CancellationToken ct = default);

    /// <summary>
    /// Deletes the contribution as a whole, not only one submission.
    /// </summary>
    Task DeleteAsync(string familyId, CancellationToken ct = default);
}
