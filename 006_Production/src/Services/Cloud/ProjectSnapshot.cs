namespace Production.Services.Cloud;

using System;
using System.Collections.Generic;
using Production.Models;

/// <summary>Instantané d'un projet : ses sessions et, par BCF, ses sujets.</summary>
internal sealed class ProjectSnapshot
{
    public CachedSlice<BcfSession>? Sessions { get; set; }

    /// <remarks>
    /// BCF-TOPICS : clé = Guid du bcf. Instantané PARTIEL par nature — un BCF
    /// jamais chargé n'y figure pas.
    /// </remarks>
    public Dictionary<Guid, CachedSlice<BcfTopic>>? TopicsByBcfId { get; set; }

    /// <summary>
    /// Returns null both when no topics dictionary exists and when this BCF was never loaded.
    /// </summary>
    public CachedSlice<BcfTopic>? TopicsFor(Guid bcfId)
        => TopicsByBcfId is not null && TopicsByBcfId.TryGetValue(bcfId, out var s) ? s : null;
}

/// <summary>Une liste de données et sa date de capture.</summary>
internal sealed class CachedSlice<T>
{
    /// <summary>
    /// Stored as a DateTimeOffset so the offset survives the JSON round-trip, which the
    /// oldest-capture comparison relies on.
    /// </summary>
    public DateTimeOffset CapturedAt { get; set; }
    public IReadOnlyList<T>? Items { get; set; }
}
