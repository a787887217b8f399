// Replacement for IO.Swagger, the client generated from the SmartTap API's description, which no
// registry serves: only the members the tap service calls, over HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using IO.Swagger.Client;
using IO.Swagger.Model;
using Newtonsoft.Json;

namespace IO.Swagger.Client
{
    /// <summary>
    /// Sends the SmartTap transactions request synchronously over one HttpClient with
    /// Configuration's default headers, and turns a non-2xx status into ApiException carrying that
    /// status and the response body.
    /// </summary>
    public class Configuration
    {
        internal readonly Dictionary<string, string> DefaultHeaders = new Dictionary<string, string>();

        public void AddDefaultHeader(string key, string value)
        {
            DefaultHeaders[key] = value;
        }
    }

    public class ApiException : Exception
    {
        public int ErrorCode { get; private set; }

        public ApiException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}

namespace IO.Swagger.Model
{
    public class Transaction
    {
        [JsonProperty("data")]
        public List<TransactionData> Data { get; set; }

        [JsonProperty("meta")]
        public TransactionMeta Meta { get; set; }
    }

    public class TransactionMeta
    {
        [JsonProperty("last_page")]
        public int? LastPage { get; set; }
    }

    public class TransactionData
    {
        public enum TransactionTypeEnum
        {
            Number1 = 1
        }

        [JsonProperty("id")]
        public int? Id { get; set; }

        [JsonProperty("transaction_type")]
        public TransactionTypeEnum? TransactionType { get; set; }

        [JsonProperty("station_id")]
        public int? StationId { get; set; }

        [JsonProperty("plu")]
        public int? Plu { get; set; }

        [JsonProperty("units_served")]
        public int? UnitsServed { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }
    }
}

namespace IO.Swagger.Api
{
    public class TransactionsApi
    {
        private readonly HttpClient httpClient = new HttpClient();
        private readonly string basePath;

        public TransactionsApi(string basePath)
        {
            this.basePath = basePath.TrimEnd('/');
        }

        public Configuration Configuration { get; } = new Configuration();

        /// <summary>
        /// GET /location/{locationId}/transactions/{lastTransactionId}?page={page}; a status other
        /// than 2xx throws ApiException with that status.
        /// </summary>
        public Transaction LocationLocationIdTransactionsLastTransactionIdGet(int? locationId, int? lastTransactionId, int? page)
        {
            // A null locationId or lastTransactionId goes into the path as empty text here,
            // whereas the generated client throws ApiException 400 for a missing required
            // parameter.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{basePath}/location/{locationId}/transactions/{lastTransactionId}?page={page}");
            foreach (var header in Configuration.DefaultHeaders)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);

            using (HttpResponseMessage response = httpClient.SendAsync(request).Result)
            {
                string body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                    throw new ApiException((int)response.StatusCode, $"Error calling LocationLocationIdTransactionsLastTransactionIdGet: {body}");
                return JsonConvert.DeserializeObject<Transaction>(body);
            }
        }
    }
}
