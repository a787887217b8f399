using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace LorraVex.TapIntegration.Beconet.Webtap
{
    /// <summary>
    /// Beconet WEBTAP API client for one tap
    /// </summary>
    class WebtapApiClient
    {
        /// <summary>
        /// One HttpClient per tap, kept for the client's lifetime.
        /// </summary>
        private HttpClient httpClient = new HttpClient();

        public WebtapApiClient(string baseUrl)
        {
            httpClient.BaseAddress = new Uri(baseUrl);
        }

        /// <summary>
        /// Get output records, optionally from fromId
        /// </summary>
        /// <param name="fromId">First id requested, or 0 for last tick</param>
        /// <returns>Output records</returns>
        public async Task<List<OutputRecord>> getOutput(long fromId = 0)
        {
            string query = "/getoutput.cgi";
            // Zero or less omits the id, asking the tap for its latest output only.
            if (fromId > 0)
                query+=$"?id={fromId}";

            HttpResponseMessage response = await httpClient.GetAsync(query);

            if (response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync();
                return ResponseParser<OutputRecord>.Parse(body);
            }

            // Any non-success status throws without reading the body.
            throw new Exception("Error communicating");
        }
    }
}
