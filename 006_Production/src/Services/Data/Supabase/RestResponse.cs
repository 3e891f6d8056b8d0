using Newtonsoft.Json.Linq;

namespace Production.Services.Data.Supabase
{
    /// <summary>
    /// One completed or failed request: the HTTP status (0 when nothing came back),
    /// the parsed JSON body, the total row count when the server sent one, whether
    /// the failure was network-shaped, and any error text.
    /// </summary>
    internal sealed class RestResponse
    {
        public int Status { get; }
        public JToken Body { get; }
        public long? TotalCount { get; }
        public bool Offline { get; }
        public string Error { get; }

        public RestResponse(int status, JToken body, long? totalCount, bool offline, string error)
        {
            Status = status;
            Body = body;
            TotalCount = totalCount;
            Offline = offline;
            Error = error;
        }

        /// <summary>
        /// Status 0 together with offline true marks a failure where nothing came back, apart from
        /// a completed response.
        /// </summary>
        public static RestResponse OfflineResult(string error)
            => new RestResponse(0, null, null, offline: true, error: error);
    }
}
