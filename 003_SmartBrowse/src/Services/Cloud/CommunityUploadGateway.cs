using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.Services.Cloud;

/// <summary>
/// The <see cref="ICommunityUploadGateway"/> SmartBrowse hands to the community upload flow.
/// </summary>
/// <remarks>
/// Two concerns, kept apart. The four delegations go straight to the contributions client.
/// <see cref="PutAsync"/> is different in kind: it moves bytes to a presigned R2 URL, is not
/// bearer-authorised, and streams so a large file is never read into memory. It owns its client and
/// reports progress through <see cref="IProgress{T}"/>.
/// </remarks>
public sealed class CommunityUploadGateway : ICommunityUploadGateway
{
    // No BaseAddress: PutAsync sends the absolute presigned URL it is given.
    private static readonly HttpClient R2 = new() { Timeout = TimeSpan.FromMinutes(30) };

    private readonly ICommunityContributionsClient _client;

    public CommunityUploadGateway(ICommunityContributionsClient client)
    {
        // The four delegating methods rely on this client, so it is required up front.
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public Task<PresignedFile> PresignFileAsync(string submissionId, UploadFileSpec file, CancellationToken ct) =>
        _client.PresignFileAsync(submissionId, file, ct);

    public Task ConfirmFileAsync(string submissionId, string fileId, CancellationToken ct) =>
        _client.ConfirmFileAsync(submissionId, fileId, ct);

    public Task RemoveFileAsync(string submissionId, string fileId, CancellationToken ct) =>
        _client.RemoveFileAsync(submissionId, fileId, ct);

    public Task SubmitAsync(string submissionId, CancellationToken ct) =>
        _client.SubmitAsync(submissionId, ct);

    public async Task PutAsync(
        string url,
        string localPath,
        string contentType,
        IProgress<long> bytesSent,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(url))
            throw new ArgumentException("url required", nameof(url));

        // FileShare.Read lets other readers keep the file open during a long upload; the stream is
        // read async in 80 KB blocks.
        using var stream = new FileStream(
            localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        using var content = new ProgressStreamContent(stream, bytesSent, ct);
        using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
        // Set explicitly — HttpContent.Headers.ContentType must match the value the URL was signed with.
        content.Headers.ContentType =
            System.Net.Http.Headers.MediaTypeHeaderValue.Parse(string.IsNullOrWhiteSpace(contentType)
                ? "application/octet-stream"
                : contentType);

        using HttpResponseMessage response = await R2
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // A failed PUT is raised as the same exception type as the API calls, with stage "put" so
        // callers can tell the upload step apart.
        if (!response.IsSuccessStatusCode)
        {
            throw new CommunityApiException((int)response.StatusCode, "upload_failed",
                new JObject { ["error"] = "upload_failed", ["stage"] = "put" });
        }
    }

    /// <summary>
    /// HttpContent that streams a file and reports bytes as they are actually SENT, not as they are
    /// read ahead.
    /// </summary>
    /// <remarks>
    /// Reporting inside <see cref="SerializeToStreamAsync"/> — after each chunk is written to the
    /// outgoing stream — keeps the count tied to what has left.
    /// </remarks>
    private sealed class ProgressStreamContent : HttpContent
    {
        private const int BufferSize = 81920;

        private readonly Stream _source;
        private readonly IProgress<long> _progress;
        private readonly CancellationToken _ct;

        public ProgressStreamContent(Stream source, IProgress<long> progress, CancellationToken ct)
        {
            _source = source;
            _progress = progress;
            _ct = ct;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // Rewinding lets the content be serialized again if the handler resends it, without
            // counting bytes twice from a mid-file position.
            if (_source.CanSeek)
                _source.Position = 0;

            byte[] buffer = new byte[BufferSize];
            long sent = 0;
            // Reporting 0 first resets any progress shown from an earlier attempt.
            _progress?.Report(0);
            int read;
            while ((read = await _source.ReadAsync(buffer, 0, buffer.Length, _ct).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer, 0, read, _ct).ConfigureAwait(false);
                sent += read;
                // The count advances only after WriteAsync returns, so progress never runs ahead
                // of what was handed to the transport.
                _progress?.Report(sent);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // A known length makes the request send Content-Length instead of chunked encoding,
            // which a presigned PUT expects.
            length = _source.Length;
            return true;
        }
    }
}
