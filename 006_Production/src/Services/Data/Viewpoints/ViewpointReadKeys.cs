using System;
using Production.Models;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Answers "could this viewpoint have a capture to apply" and "are these two the same
/// capture", from the viewpoint's snapshot key alone, before a byte is read.
/// </summary>
public static class ViewpointReadKeys
{
    /// <summary>
    /// The snapshot key a viewpoint was recorded with, or null when it has none this
    /// tool could read. A key under the wrong organisation, topic or viewpoint is
    /// treated as "no capture" rather than followed: the row says what the world must
    /// say, and a disagreeing key is a fault to look away from, not an object to go
    /// and find.
    /// </summary>
    public static string Snapshot(Guid orgId, BcfViewpoint viewpoint)
    {
        string key = viewpoint?.SnapshotKey;
        // Null and the empty string both mean the viewpoint has no capture.
        if (key is null or "") return null;

        if (!R2BlobKeys.Matches(key, orgId, viewpoint.TopicId, viewpoint.Guid)) return null;

        // Only the snapshot artefact is a capture this tool reads.
        if (!string.Equals(R2BlobKeys.ArtefactWordOf(key), "snapshot", StringComparison.Ordinal)) return null;
        return key;
    }

    /// <summary>
    /// Whether two captures are the same capture. Exact equality answers for any pair
    /// of keys; otherwise two snapshot keys are the same capture when their first
    /// three segments after the leading one agree.
    /// </summary>
    public static bool SameCapture(string snapshotKeyA, string snapshotKeyB)
    {
        // A missing key is never the same capture as another key, not even another missing key.
        if (snapshotKeyA is null || snapshotKeyB is null) return false;
        if (snapshotKeyA.Length == 0 || snapshotKeyB.Length == 0) return false;
        if (string.Equals(snapshotKeyA, snapshotKeyB, StringComparison.Ordinal)) return true;

        // Keys for any artefact other than a snapshot only match when they are exactly equal,
        // which was checked above.
        if (!string.Equals(R2BlobKeys.ArtefactWordOf(snapshotKeyA), "snapshot", StringComparison.Ordinal)
            || !string.Equals(R2BlobKeys.ArtefactWordOf(snapshotKeyB), "snapshot", StringComparison.Ordinal))
        {
            return false;
        }

        // This assumes a snapshot key has at least four slash-separated segments. A shorter key
        // that still passes the artefact check would throw IndexOutOfRange at partsA[i].
        string[] partsA = snapshotKeyA.Split('/');
        string[] partsB = snapshotKeyB.Split('/');
        // Segment 0 is skipped and segments 1 through 3 are compared; anything after segment 3 is
        // ignored.
        for (int i = 1; i <= 3; i++)
        {
            if (!string.Equals(partsA[i], partsB[i], StringComparison.Ordinal)) return false;
        }
        return true;
    }
}
