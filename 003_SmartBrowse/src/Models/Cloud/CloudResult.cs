namespace SmartBrowse.Models.Cloud;

/// <summary>
/// Outcome of a catalogue write (add/remove/enrich) plus the HTTP status the server answered
/// with — the catalogue window maps statuses to its own message keys (e.g. 426 → stale build),
/// so a typed envelope beats a generic Result here.
/// </summary>
public sealed class CloudResult<T>
{
    /// <summary>
    /// Setters are private, so instances can only be built through Success or Fail.
    /// </summary>
    public bool Ok { get; private set; }
    public T? Value { get; private set; }

    /// <summary>Error code on failure (e.g. "bad_category", "upload_too_old"); empty on success.</summary>
    public string ErrorCode { get; private set; } = string.Empty;
    public int Status { get; private set; }

    /// <summary>
    /// Success always records status 200, even when the server answered with another 2xx code.
    /// </summary>
    public static CloudResult<T> Success(T value) =>
        new() { Ok = true, Value = value, Status = 200 };

    /// <summary>
    /// A null code becomes empty, so ErrorCode is empty both on success and on a failure with no
    /// code.
    /// </summary>
    public static CloudResult<T> Fail(string? code, int status) =>
        new() { Ok = false, ErrorCode = code ?? string.Empty, Status = status };
}
