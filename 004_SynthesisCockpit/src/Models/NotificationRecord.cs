/*
 * Records one sent notification as a JSON-mapped log entry: an identifier, the event type, a title
 * and body, recipient and channel lists, when it was sent and by whom, an RsvUid, and flags for
 * urgent and read.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Models;

/// <summary>
/// Historique local des notifications envoyées (mock cloud).
/// </summary>
public class NotificationRecord
{
    [JsonProperty("uid")]
    public string Uid { get; set; }

    [JsonProperty("event_type")]
    public string EventType { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("body")]
    public string Body { get; set; }

    /// <summary>
    /// Both lists start empty, so a record built in code serializes them as [] and not null.
    /// </summary>
    [JsonProperty("recipients")]
    public List<string> Recipients { get; set; } = new();

    [JsonProperty("channels")]
    public List<string> Channels { get; set; } = new();

    [JsonProperty("sent_at")]
    public DateTime SentAt { get; set; }

    [JsonProperty("sent_by")]
    public string SentBy { get; set; }

    [JsonProperty("rsv_uid")]
    public string RsvUid { get; set; }

    [JsonProperty("is_urgent")]
    public bool IsUrgent { get; set; }

    [JsonProperty("is_read")]
    public bool IsRead { get; set; }
}
