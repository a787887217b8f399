/*
 * Polls a Webtap device for output records after the last seen output_id and turns tap events into
 * TransactionRecords. The position is a JSON-serialized State holding LastId. Rinse and calibrate
 * records are dropped but still advance LastId. When the device returns nothing, records stays
 * null and the state is unchanged.
 */
using Serilog;
using System.Collections.Generic;
using System.Linq;
using LorraVex.TapIntegration;
using Newtonsoft.Json;

namespace LorraVex.TapIntegration.Beconet.Webtap
{
    /// <summary>
    /// Beconet WEBTAP integration
    /// </summary>
    class WebtapIntegration : TapIntegerationBase
    {
        WebtapApiClient client;

        public WebtapIntegration(string integrationId, string url)
            :base(integrationId)
        {
            client = new WebtapApiClient(url);
        }

        /// <summary>
        /// Integration state, serialized to database
        /// </summary>
        class State
        {
            /// <summary>
            /// Starting at -1 makes the first request ask for id 0, which getOutput sends without
            /// an id parameter.
            /// </summary>
            public long LastId { get; set; } = -1;
        }

        public override string Vendor
        {
            get { return "BeCoNet B.V."; }
        }

        public override string Protocol
        {
            get { return "IP Webtap API version 3.7"; }
        }

        /// <summary>
        /// Called when timer has elapsed
        /// </summary>
        public override GetNewRecordsResult GetNewRecords(string serializedState)
        {
            State state = DeserializeState(serializedState);

            // Get new records
            var task = client.getOutput(state.LastId + 1);
            // Blocks the scheduler thread until the HTTP call finishes. A failure surfaces here as
            // an AggregateException, which PollIntegrationJob catches.
            task.Wait();

            List<TransactionRecord> records = null;
            if (task.Result.Count > 0)
            {
                records = new List<TransactionRecord>();

                // LastId is taken from the last record in response order. For example, records 41,
                // 42 and 43 give LastId 43, so the next request asks for id=44. A batch of only
                // rinse events still yields an empty, non-null list.
                foreach (var rec in task.Result)
                {
                    if (rec.event_type == OutputRecord.EventType_Tap)
                    {
                        records.Add(new TransactionRecord
                        {
                            LocationPath = rec.LocationPath(),
                            Quantity = rec.amount,
                            Timestamp = rec.GetTimestamp()
                        });
                    }
                }

                // Remember last id we got
                state.LastId = task.Result.Last().output_id;
            }

            Log.Information($"{IntegrationId} records in {task.Result.Count} out {records?.Count ?? 0}");
            // A hint of 0 asks for no extra pause beyond the normal poll interval.
            return new GetNewRecordsResult
            {
                records = records,
                newState = SerializeState(state),
                delayHintSeconds = 0
            };
        }

        private State DeserializeState(string state)
        {
            // A new row has a null State, which PollIntegrationJob turns into an empty string, so
            // it starts from a fresh State.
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
