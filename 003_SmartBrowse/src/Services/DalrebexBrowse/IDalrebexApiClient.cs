using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.Services.DalrebexBrowse;

/// <summary>
/// Client for the cloud catalog: search, downloads, social actions, notifications and publishing.
/// </summary>
public interface IDalrebexApiClient
{
    /// <summary>
    /// Page numbers start at 1; null filters do not restrict the search.
    /// </summary>
    Task<IReadOnlyList<CloudFamily>> SearchAsync(
        CloudScope scope,
        string? query = null,
        string? discipline = null,
        string? category = null,
        int page = 1,
        CancellationToken ct = default);

    /// <summary>Descarga firmada de la versión actual (versionId=null) o de una versión concreta.</summary>
    Task<string> GetDownloadUrlAsync(
        string familyId,
        string? versionId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Returns only the URL; DownloadDatasheetAsync saves the file locally.
    /// </summary>
    Task<string> GetDatasheetUrlAsync(
        string familyId,
        CancellationToken ct = default);

    /// <summary>Descarga el datasheet de la familia y devuelve su ruta local.</summary>
    Task<string> DownloadDatasheetAsync(
        string familyId,
        CancellationToken ct = default);

    /// <summary>Valora una familia con estrellas y devuelve los totales agregados.</summary>
    Task<RatingResult> RateFamilyAsync(
        string familyId,
        int stars,
        CancellationToken ct = default);

    /// <summary>Sigue o deja de seguir un fabricante. Devuelve el conteo de seguidores.</summary>
    Task<FollowResult> FollowManufacturerAsync(
        string manufacturerId,
        bool follow,
        CancellationToken ct = default);

    /// <summary>
    /// Notifications for one surface, optionally including creator families.
    /// </summary>
    Task<CloudNotificationFeed> GetCloudNotificationsAsync(
        string surface,
        bool includeCreatorFamilies,
        CancellationToken ct = default);

    /// <summary>
    /// Marks manufacturer notifications as seen only for the surface given.
    /// </summary>
    Task MarkManufacturerNotificationsSeenAsync(
        string surface,
        CancellationToken ct = default);

    /// <summary>Reporta una familia por un motivo; `description` es el detalle libre que escribe el usuario.</summary>
    Task ReportFamilyAsync(
        string familyId,
        string reportType,
        string description,
        CancellationToken ct = default);

    /// <summary>Publica una familia; devuelve el id de la familia.</summary>
    Task<string> PublishAsync(
        PublishRequest request,
        CancellationToken ct = default);

    /// <summary>Confirma que los archivos se subieron bien.</summary>
    Task ConfirmUploadAsync(
        string familyId,
        CancellationToken ct = default);

    /// <summary>
    /// Moves a published family to another status, with an optional note.
    /// </summary>
    Task UpdateStatusAsync(
        string familyId,
        CloudFamilyStatus status,
        string? note = null,
        CancellationToken ct = default);
}
