using Newtonsoft.Json;
using System;

namespace SynthesisCockpit.Models;

/// <summary>One entry of a lot comment's history.</summary>
public class CetCommentEntry
{
    /// <summary>
    /// Wire names come from JsonProperty; renaming a C# property leaves the stored field name
    /// unchanged.
    /// </summary>
    [JsonProperty("lot")]
    public string Lot { get; set; }

    [JsonProperty("text")]
    public string Text { get; set; }

    [JsonProperty("author_initials")]
    public string AuthorInitials { get; set; }

    [JsonProperty("author_id")]
    public string AuthorId { get; set; }

    [JsonProperty("ts")]
    public DateTime Timestamp { get; set; }
}
