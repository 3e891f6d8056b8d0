/*
 * Describes the outcome of reading an archive or an image: the bounds a read is checked against,
 * the failure record naming which bound was passed and by how much, and result wrappers whose
 * success depends only on whether content is present. BcfLimitException carries a failure record
 * out of a read so it can end up in BcfReadResult.Failure.
 */
using System;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// Bounds applied while reading an archive.
/// </summary>
public sealed class BcfReadLimits
{
    public long MaxFileBytes { get; init; } = 1073741824L;
    public int MaxEntries { get; init; } = 20000;
    public long MaxXmlEntryBytes { get; init; } = 16777216L;
    public long MaxTotalXmlBytes { get; init; } = 268435456L;
    public int MaxTopics { get; init; } = 5000;
    public int MaxEntryNameChars { get; init; } = 512;

    /// <summary>
    /// A single shared instance; its init-only properties cannot be changed after construction.
    /// </summary>
    public static BcfReadLimits Default { get; } = new BcfReadLimits();
}

/// <summary>
/// Why an archive could not be read, with the amount seen against the bound.
/// </summary>
public sealed class BcfReadFailure
{
    public BcfReadFailureKind Kind { get; init; }
    public long Seen { get; init; }
    public long Limit { get; init; }
    public string Where { get; init; } = "";
}

public sealed class BcfReadResult
{
    public BcfArchive? Archive { get; init; }
    public BcfReadFailure? Failure { get; init; }
    /// <summary>
    /// Success depends on Archive alone; a result holding both an archive and a failure still
    /// reports success.
    /// </summary>
    public bool IsSuccess => Archive != null;
}

public sealed class BcfImageRead
{
    public byte[]? Bytes { get; init; }
    public string? FailureCode { get; init; }
    public long Seen { get; init; }
    /// <summary>
    /// Success depends on Bytes alone; FailureCode and Seen are not consulted.
    /// </summary>
    public bool IsSuccess => Bytes != null;
}

internal sealed class BcfLimitException : Exception
{
    /// <summary>
    /// The exception message is the failure kind's name, while the full record stays available
    /// through Failure.
    /// </summary>
    public BcfLimitException(BcfReadFailure failure) : base(failure.Kind.ToString())
    {
        Failure = failure;
    }

    public BcfReadFailure Failure { get; }
}
