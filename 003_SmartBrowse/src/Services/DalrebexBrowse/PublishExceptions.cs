using System;

namespace SmartBrowse.Services.DalrebexBrowse;

/// <summary>The organisation's storage quota refused the upload (publish-family answered 413 quota_exceeded).</summary>
public sealed class PublishQuotaExceededException : Exception
{
    public PublishQuotaExceededException()
        : base("The organisation's storage quota is exceeded.")
    {
    }
}

/// <summary>The requested version of a family does not exist (download-family answered version_not_found).</summary>
public sealed class VersionNotFoundException : Exception
{
    public VersionNotFoundException(string familyId, string? versionId)
        : base($"Version '{versionId}' of family '{familyId}' was not found.")
    {
    }
}
