/*
 * Describes one journal entry as a JSON-mapped record of who did which action to what target, with
 * a category, a message and a free-form details dictionary.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Models;

public class JournalEntry
{
    /// <summary>
    /// The default id is the first 8 of the 32 hex digits in a new GUID's "N" form. An id read from
    /// JSON replaces it.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);

    [JsonProperty("ts")]
    public DateTime Timestamp { get; set; }

    [JsonProperty("user_id")]
    public string UserId { get; set; }

    [JsonProperty("user_name")]
    public string UserDisplayName { get; set; }

    [JsonProperty("user_initials")]
    public string UserInitials { get; set; }

    [JsonProperty("category")]
    public string Category { get; set; }

    [JsonProperty("action")]
    public string Action { get; set; }

    [JsonProperty("target")]
    public string Target { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("details")]
    public Dictionary<string, object> Details { get; set; }
}
