/*
 * Checks that SupabaseBcfClient.GetAllAsync reads a table through SqmRestClient in successive
 * Range pages until it has the total the server announces. An in-memory handler plays the server:
 * it records each request's Range header and path, then answers with numbered rows and a
 * Content-Range header.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Production.Services.Cloud;
using Production.Services.Data.Supabase;

namespace Lordador.Tests.Production;

/// <summary>The BCF tables go through the shared transport, page after page.</summary>
public class BcfClientTests
{
    [Fact]
    public async Task AReadIsPagedUntilTheAnnouncedTotal()
    {
        // With 1500 rows, the first request for 0-999 gets 1000 rows and the second for 1000-1999
        // gets 500, so a third request would show up in Ranges.
        var handler = new Pages(total: 1500);
        // The handler records and answers the requests, so this port-9 base URL never needs a
        // listener.
        var client = new SupabaseBcfClient(SignedOut.Create(), new SqmRestClient(SignedOut.Create(), "http://127.0.0.1:9", "key", handler));

        var (status, payload) = await client.GetAllAsync("sqm_bcf_topic?bcf_id=eq.x&select=*", CancellationToken.None);

        Assert.Equal(200, status);
        Assert.Equal(1500, ((JArray)payload).Count);
        Assert.Equal(new[] { "0-999", "1000-1999" }, handler.Ranges);
        // The same path and query go out on every page, so only the Range header moves the read
        // forward.
        Assert.All(handler.Paths, p => Assert.Equal("/rest/v1/sqm_bcf_topic?bcf_id=eq.x&select=*", p));
    }

    private sealed class Pages(int total) : HttpMessageHandler
    {
        public List<string> Ranges { get; } = new();
        public List<string> Paths { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var range = string.Join(",", request.Headers.GetValues("Range"));
            Ranges.Add(range);
            Paths.Add(request.RequestUri!.PathAndQuery);
            // The end is clamped to the last row. For "1000-1999" with a total of 1500, to =
            // min(1999, 1499) = 1499, which gives rows 1000 to 1499. Parsing assumes one "from-to"
            // range.
            int from = int.Parse(range.Split('-')[0]), to = Math.Min(int.Parse(range.Split('-')[1]), total - 1);
            var rows = new JArray(Enumerable.Range(from, to - from + 1).Select(i => new JObject { ["i"] = i }));
            var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new StringContent(rows.ToString()) };
            // The body sets the Content-Range header without validation; the client learns the
            // total from the "/1500" suffix.
            response.Content.Headers.TryAddWithoutValidation("Content-Range", $"{from}-{to}/{total}");
            return Task.FromResult(response);
        }
    }
}
