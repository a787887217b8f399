/*
 * Checks the Webtap response parser and the Webtap integration's polling against a loopback
 * server. Each answer starts with a status line; an OK line is followed by a semicolon-separated
 * header line and data rows.
 */
using LorraVex.TapIntegration.Beconet.Webtap;
using System;
using System.Collections.Generic;
using Xunit;

namespace LorraVex.Tests
{
    public class WebtapTests
    {
        /// <summary>
        /// StartupTests also uses this header to build its Webtap answer.
        /// </summary>
        internal const string Header = "output_id;timestamp;hac_id;session_id;event_type;tapmodule_name;channel;dosage;amount\r\n";

        [Fact]
        public void ResponseParserReadsOkAndRejectsOtherAnswers()
        {
            var records = ResponseParser<OutputRecord>.Parse("OK\r\n" + Header + "5;1765792800;1;10;2;bar;1;3;-40\r\n");
            Assert.Equal(-40, Assert.Single(records).amount);
            Assert.Equal("bar", records[0].tapmodule_name);

            var error = Assert.Throws<WebtapErrorException>(() => ResponseParser<OutputRecord>.Parse("ERROR\r\nno records"));
            Assert.Contains("no records", error.Message);
            // An answer that is neither OK nor ERROR gives a plain ApplicationException, not
            // WebtapErrorException.
            Assert.Throws<ApplicationException>(() => ResponseParser<OutputRecord>.Parse("<html>"));
        }

        [Fact]
        public void FirstPollAsksLatestThenFromNextIdAndKeepsOnlyTaps()
        {
            var asked = new List<string>();
            using (var webtap = new TestHttpServer(request =>
            {
                asked.Add(request.RawUrl);
                // Any request with an id gets an ERROR answer, so only the first poll, which has
                // no id, can succeed.
                return request.QueryString["id"] == null
                    ? (200, "OK\r\n" + Header + "5;1765792800;1;10;1;bar;2;1;250\r\n6;1765792810;1;10;2;bar;2;1;-50\r\n7;1765792820;1;10;3;bar;2;1;-10\r\n")
                    : (200, "ERROR\r\nno such id");
            }))
            {
                var integration = new TapIntegration.Config.Webtap { Id = "webtap", Url = webtap.Url }.CreateIntegration();

                var result = integration.GetNewRecords("");
                // Of the three rows, only output 5, with event_type 1, is kept; its location path
                // joins tapmodule_name, channel and dosage.
                var record = Assert.Single(result.records);
                Assert.Equal("bar\\2\\1", record.LocationPath);
                Assert.Equal(250, record.Quantity);
                Assert.Equal(new DateTimeOffset(2025, 12, 15, 10, 0, 0, TimeSpan.Zero), record.Timestamp);
                // The state keeps output_id 7, the last and highest read, even though that row was
                // dropped, and the next poll asks for id 8.
                Assert.Equal("{\"LastId\":7}", result.newState);

                // The ERROR answer reaches the caller wrapped in an AggregateException.
                var error = Assert.Throws<AggregateException>(() => integration.GetNewRecords(result.newState));
                Assert.IsType<WebtapErrorException>(error.InnerException);
                Assert.Equal(new[] { "/getoutput.cgi", "/getoutput.cgi?id=8" }, asked);
            }
        }
    }
}
