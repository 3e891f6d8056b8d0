/*
 * Request statuses, serialized by Newtonsoft.Json as their names rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SynthesisCockpit.Models;

[JsonConverter(typeof(StringEnumConverter))]
public enum RequestStatus
{
    Pending,
    ApprovedBySyn,
    RejectedBySyn,
    Materialized
}
