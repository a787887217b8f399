/*
 * Runs the SmartTap integration against a loopback server that serves fixed transaction pages by
 * URL and answers any other URL with 401, checking which transactions become records, the state
 * and delay hint carried between calls, and the error that surfaces.
 */
using IO.Swagger.Client;
using System.Collections.Generic;
using Xunit;

namespace LorraVex.Tests
{
    public class SmartTapTests
    {
        private static string Transaction(int id, int type, string plu)
        {
            // The id doubles as the last digit of the seconds in created_at, so only ids 0 to 9
            // give valid times.
            return $"{{\"id\":{id},\"transaction_type\":{type},\"station_id\":2,\"plu\":{plu},\"units_served\":1,\"created_at\":\"2026-12-15 10:00:0{id}.5\"}}";
        }

        [Fact]
        public void PagesUpToLastPageKeepsValidSalesAndStopsOnRateLimit()
        {
            var pages = new Dictionary<string, (int, string)>
            {
                // Page 0 holds a type 2 transaction and page 1 one with a null plu; neither
                // becomes a record, so only plu 15 and 16 reach the first result.
                ["/location/3/transactions/0?page=0"] = (200, $"{{\"data\":[{Transaction(1, 1, "15")},{Transaction(2, 2, "15")}],\"meta\":{{\"last_page\":2}}}}"),
                ["/location/3/transactions/0?page=1"] = (200, $"{{\"data\":[{Transaction(3, 1, "null")},{Transaction(4, 1, "16")}],\"meta\":{{\"last_page\":2}}}}"),
                ["/location/3/transactions/0?page=2"] = (429, "{}"),
                ["/location/3/transactions/4?page=0"] = (200, $"{{\"data\":[{Transaction(5, 1, "17")}],\"meta\":{{\"last_page\":0}}}}"),
            };
            var asked = new List<string>();
            using (var api = new TestHttpServer(request =>
            {
                asked.Add(request.Headers["Authorization"] + " " + request.RawUrl);
                return pages.TryGetValue(request.RawUrl, out var answer) ? answer : (401, "{}");
            }))
            {
                var integration = new TapIntegration.Config.SmartTap { Id = "smarttap", Url = api.Url, Token = "tok", LocationId = 3 }.CreateIntegration();

                var limited = integration.GetNewRecords("");
                Assert.Equal(new[] { "2\\15", "2\\16" }, limited.records.ConvertAll(r => r.LocationPath));
                Assert.Equal(2026, limited.records[1].Timestamp.Year);
                // Page 2's 429 ends paging with a 60-second hint, and the state keeps id 4, the
                // last one read.
                Assert.Equal(60, limited.delayHintSeconds);
                Assert.Equal("{\"LastId\":4}", limited.newState);

                var next = integration.GetNewRecords(limited.newState);
                Assert.Equal("2\\17", Assert.Single(next.records).LocationPath);
                Assert.Equal(0, next.delayHintSeconds);
                // Pages 0, 1 and 2 of the first call, then one page for the second call, whose
                // last_page of 0 ends it there.
                Assert.Equal(4, asked.Count);
                Assert.All(asked, a => Assert.StartsWith("Bearer tok /location/3/", a));

                // The state now holds id 5, a URL the server doesn't know, so its 401 comes out of
                // GetNewRecords.
                var error = Assert.Throws<ApiException>(() => integration.GetNewRecords(next.newState));
                Assert.Equal(401, error.ErrorCode);
            }
        }
    }
}
