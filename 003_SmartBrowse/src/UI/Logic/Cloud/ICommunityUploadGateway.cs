using System;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Pasos de subida de un envío de Community: firmar, subir, confirmar o quitar cada archivo y enviar.
/// </summary>
public interface ICommunityUploadGateway
{
    /// <summary>
    /// Signs one file; the upload goes to the returned URL.
    /// </summary>
    Task<PresignedFile> PresignFileAsync(string submissionId, UploadFileSpec file, CancellationToken ct);

    /// <summary>
    /// Uploads the local file, reporting bytes sent through bytesSent.
    /// </summary>
    Task PutAsync(string url, string localPath, string contentType, IProgress<long> bytesSent, CancellationToken ct);

    /// <summary>
    /// Call only after PutAsync has finished.
    /// </summary>
    Task ConfirmFileAsync(string submissionId, string fileId, CancellationToken ct);

    Task RemoveFileAsync(string submissionId, string fileId, CancellationToken ct);

    /// <summary>
    /// Call once every file has been confirmed.
    /// </summary>
    Task SubmitAsync(string submissionId, CancellationToken ct);
}
