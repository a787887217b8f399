using IO.Swagger.Api;
using IO.Swagger.Client;
using IO.Swagger.Model;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorraVex.TapIntegration.Duijnen.SmartTap
{
    /// <summary>
    /// Pages through the SmartTap transaction list, keeping only the highest transaction id seen in
    /// the stored state.
    /// </summary>
    class SmartTapIntegration : TapIntegerationBase
    {
        private readonly TransactionsApi transactionsApi;
        private readonly int locationId;

        public SmartTapIntegration(string integrationId, string url, string token, int locationId)
            :base(integrationId)
        {
            this.locationId = locationId;

            // For now we don't use IDisposable ApiClient client = new ApiClient(url), because
            // it isn't clear whether the underlying TransactionApi is also disposable,
            // and we want to keep it around because it holds state of last polled transaction.
            // There's no default constructor and no setter either so we assume we don't need to Dispose()
            transactionsApi = new TransactionsApi(url);
            // The bearer token is added once as a default header for every request made by this
            // client.
            transactionsApi.Configuration.AddDefaultHeader("Authorization", "Bearer " + token);
        }

        public override string Vendor => "Van Duijnen Horeca Service";
        public override string Protocol => "API SmartTap version 1.0.2.0";

        public override GetNewRecordsResult GetNewRecords(string serializedState)
        {
            State state = DeserializeState(serializedState);
            int totalCount = 0;
            List<TransactionRecord> records = null;
            bool rateLimited = false;
            // Tracks the highest id seen in this poll; state.LastId keeps the value sent to the
            // API for every page.
            int lastId = state.LastId;

            try
            {
                int currentPage = 0; // Initial page for first transaction
                while (true)
                {
                    // Retrieve latest transactions
                    // Returns most recent transaction ids first
                    // We retrieve in page order because vanduijnen doesn't support querying
                    // by "from id" we need to know from the state where we are
                    Transaction transactions = transactionsApi.LocationLocationIdTransactionsLastTransactionIdGet(
                        locationId,
                        state.LastId,   // Last transaction id integer required
                        currentPage     // The 'Last-Page' returned from a previous request.
                        );
                    // Transaction.TransactionData is a list, I'm afraid we need to though a manual paging mechanism
                    // as lacking a 'getSince' 😐

                    if (transactions.Data.Count > 0)
                    {
                        totalCount += transactions.Data.Count;
                        if (records == null)
                            records = new List<TransactionRecord>();

                        // Convert transactions to TransactionRecord
                        foreach (var tr in transactions.Data)
                        {
                            // Ids at or below the highest seen are skipped, so overlapping pages
                            // do not produce duplicates.
                            if (tr.Id != null && tr.Id.Value > lastId)
                            {
                                // The id advances even for records that are then discarded, so
                                // they are not fetched again.
                                lastId = tr.Id.Value;

                                if (IsValidSalesRecord(tr))
                                {
                                    var rec = new TransactionRecord
                                    {
                                        LocationPath = tr.GetLocationPath(),
                                        Quantity = 1,
                                        Timestamp = tr.GetTimestamp()
                                    };
                                    records.Add(rec);
                                }
                            }
                        }
                    }

                    // Stops once the current page reaches Meta.LastPage; page numbering starts at
                    // 0.
                    if (!(currentPage < transactions.Meta.LastPage))
                    {
                        // That was the last page
                        break;
                    }

                    ++currentPage;
                }
            }
            catch (ApiException e)
            {
                // HTTP 429 ends paging early but keeps what was collected; other API errors go to
                // the job's backoff.
                if (e.ErrorCode == 429)
                    rateLimited = true;
                else
                    throw;
            }

            // Always store the latest id, caller may have decided to process anything
            state.LastId = lastId;

            Log.Information($"{IntegrationId} records in {totalCount} out {records?.Count ?? 0} rate limiter {rateLimited}");

            // A rate limit asks the job to pause for 60 seconds before the next poll.
            return new GetNewRecordsResult { records = records, newState = SerializeState(state), delayHintSeconds = (rateLimited ? 60 : 0) };
        }

        /// <summary>
        /// Return true if a retrieved transaction is of interest
        /// </summary>
        private bool IsValidSalesRecord(TransactionData rec)
        {
            // Not all fields are nullable and we don't know what happens if we
            // try to access a non-nullable field that has null value
            return rec.TransactionType == TransactionData.TransactionTypeEnum.Number1 &&
                rec.StationId != null &&
                rec.Plu != null &&
                rec.UnitsServed != null;
        }

        /// <summary>
        /// Empty or whitespace state starts from LastId 0.
        /// </summary>
        private State DeserializeState(string state)
        {
            if (string.IsNullOrWhiteSpace(state))
                return new State();

            return JsonConvert.DeserializeObject<State>(state);
        }

        private string SerializeState(State state)
        {
            return JsonConvert.SerializeObject(state);
        }
    }
}
