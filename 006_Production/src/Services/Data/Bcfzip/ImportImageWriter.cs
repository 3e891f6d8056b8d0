using System;
using System.Threading;
using System.Threading.Tasks;
using Production.Services.Data.Viewpoints;
using Serilog;
namespace Production.Services.Data.Bcfzip;

/// <summary>
/// The outcome of writing one image: the stored snapshot and thumbnail keys, or the image rule's failure code.
/// The stopping classification lives in ImportImageRules.
/// </summary>
public sealed class ImportImageOutcome {
    public string? SnapshotKey { get; init; }
    public string? ThumbKey { get; init; }
    /// <summary>The image rule's code, or null on success.</summary>
    public string? FailureCode { get; init; }
    public bool Adopted { get; init; }
    public bool IsSuccess => FailureCode is null && SnapshotKey is not null;
    /// <summary>
    /// Meant for failed outcomes; on success the null code classes as Deferred, not Stopping.
    /// </summary>
    public bool StopsImport => ImportImageRules.Stops(FailureCode!);
    public ImageFailureClass FailureClass => ImportImageRules.ClassOf(FailureCode!);
    public static ImportImageOutcome Failed(string code) => new() { FailureCode = code };
}
/// <summary>
/// The result of converting a JPEG to PNG. Conversion is injected, and malformed bytes are data failures, never
/// crashes - the caller wraps its own converter so a corrupt file classifies instead of propagating.
/// </summary>
public sealed class ImageConversion {
    private ImageConversion(byte[]? png, bool tooManyPixels) { Png = png; IsTooManyPixels = tooManyPixels; }
    public byte[]? Png { get; }
    /// <summary>True when the source image holds more pixels than the import accepts.</summary>
    public bool IsTooManyPixels { get; }
    public static ImageConversion Converted(byte[] png) => new(png, false);
    public static readonly ImageConversion TooManyPixels = new(null, true);
    public static readonly ImageConversion Failed = new(null, false);
}
public sealed class ImportImageWriter {
    private const long MaxImagePixels = 40_000_000;
    private const int MaxSnapshotBytes = 20 * 1024 * 1024;
    private readonly IViewpointBlobStore _store;
    private readonly ViewpointArtefactWriter _thumbnails;
    private readonly Func<byte[], ImageConversion> _jpegToPng;
    public ImportImageWriter(IViewpointBlobStore store, ViewpointArtefactWriter thumbnails,
                             Func<byte[], ImageConversion> jpegToPng) {
        _store = store; _thumbnails = thumbnails; _jpegToPng = jpegToPng;
    }
    // The snapshot and its thumbnail travel together - one outcome - so the Stored counters and ThumbKey never disagree.
    public async Task<ImportImageOutcome> WriteAsync(Guid orgId, Guid topicId, Guid viewpointGuid,
                                                     BcfImageKind kind, byte[]? bytes, CancellationToken ct) {
        try {
            if (kind == BcfImageKind.Unsupported || bytes is null)
                return ImportImageOutcome.Failed(ImportImageRules.Unsupported);
            byte[] png;
            if (kind == BcfImageKind.Png) {
                png = bytes;
            } else {
                ImageConversion conversion;
                try { conversion = _jpegToPng(bytes); }
                catch (Exception e) {
                    Log.Warning(e, "Import: a JPEG could not be converted to PNG");
                    return ImportImageOutcome.Failed(ImportImageRules.Conversion);
                }
                // A null conversion from the injected converter falls through to the PNG check
                // below and reads as a conversion failure.
                if (conversion?.IsTooManyPixels == true)
                    return ImportImageOutcome.Failed(ImportImageRules.TooManyPixels);
                png = conversion?.Png!;
            }
            // Nothing is trusted about the claimed kind: a .png that holds a JPEG, or a converter that returns not-PNG, is refused here.
            if (png is null || png.Length == 0 || ImageSniff.KindOf(png) != BcfImageKind.Png)
                return ImportImageOutcome.Failed(ImportImageRules.Conversion);
            var header = PngHeader.PixelsOf(png);
            // An unreadable header on a file that came as PNG is the file's fault; on converted
            // bytes it is the converter's.
            if (!header.HasValue) return ImportImageOutcome.Failed(
                kind == BcfImageKind.Png ? ImportImageRules.Unreadable : ImportImageRules.Conversion);
            // Pixel count is checked before byte size, so a huge but well-compressed image is
            // still refused; 40 million is e.g. 8000 by 5000.
            if (header.Value > MaxImagePixels)
                return ImportImageOutcome.Failed(ImportImageRules.TooManyPixels);
            if (png.Length > MaxSnapshotBytes)
                return ImportImageOutcome.Failed(ImportImageRules.TooLarge);
            var target = await _store.RequestTargetAsync(orgId, topicId, viewpointGuid, "snapshot.png", png.Length, ct).ConfigureAwait(false);
            // The store's own code is kept so Offline and Forbidden still stop the import.
            if (!target.IsSuccess) return ImportImageOutcome.Failed(target.FailureCode ?? ImportImageRules.Store);
            // A target that already holds this exact key is a prior run's own write - the step notes it and still
            // references the same image.
            bool adopted = target.Target!.AlreadyDeposited;
            if (!adopted) {
                var put = await _store.PutAsync(target.Target, png, ct).ConfigureAwait(false);
                if (!put.IsSuccess) return ImportImageOutcome.Failed(put.FailureCode ?? ImportImageRules.Store);
            }
            var confirmed = await _store.ConfirmAsync(target.Target, ct).ConfigureAwait(false);
            if (!confirmed.IsSuccess) return ImportImageOutcome.Failed(confirmed.FailureCode ?? ImportImageRules.Store);
            // A key the image's own bytes produce cannot hold different ones, so a size the confirmation sees differently is the object's own - referenced, never claimed.
            if (adopted && kind == BcfImageKind.Png && confirmed.ByteCount != png.Length) {
                Log.Warning("Import: the object at {Key} holds {Stored} bytes, not the {Sent} of this image - not adopted",
                    target.Target.Key, confirmed.ByteCount, png.Length);
                return ImportImageOutcome.Failed(ImportImageRules.AdoptedMismatch);
            }
            // The thumbnail is written only after the snapshot is confirmed, so an outcome never
            // names a thumbnail without its snapshot.
            var thumb = await _thumbnails.WriteThumbnailAsync(orgId, topicId, viewpointGuid, png, ct).ConfigureAwait(false);
            return new ImportImageOutcome { SnapshotKey = confirmed.Key ?? target.Target.Key, ThumbKey = thumb, Adopted = adopted };
        } catch (Exception e) {
            // Any other failure is this image's own outcome. Its cause is logged, its label is the product's.
            Log.Warning(e, "Import: writing an image failed");
            // Cancellation also lands here and is reported as a write failure, which classes as
            // deferred.
            return ImportImageOutcome.Failed(ImportImageRules.Store);
        }
    }
}
