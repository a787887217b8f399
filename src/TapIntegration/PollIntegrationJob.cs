/*
 * One scheduled job per integration. Each run opens its own QContext, reads the integration's
 * saved State and asks the integration for new records. The records are stored as TapTickHistory
 * rows together with the new state in one SaveChanges. A delay hint or a failure pauses the job by
 * disabling its schedule, found by IntegrationId, and adding a one-off job that enables it again
 * later; failures back off exponentially.
 */
using FluentScheduler;
using LorraVex.Entities;
using Serilog;
using System;

namespace LorraVex.TapIntegration
{
    /// <summary>
    /// Regularily poll a TapIntegration
    /// </summary>
    class PollIntegrationJob : IJob
    {
        private readonly ITapIntegration tapIntegration;
        /// <summary>
        /// Number of failed runs in a row; it is reset by any successful run and drives the
        /// backoff.
        /// </summary>
        private long successiveErrors;

        public PollIntegrationJob(ITapIntegration tapIntegration)
        {
            this.tapIntegration = tapIntegration;
        }

        public void Execute()
        {
            try
            {
                using (var db = BootStrapper.Resolve<QContext>())
                {
                    var thRecord = db.TapIntegration.Find(tapIntegration.IntegrationId);
                    // A null State becomes empty, which both integrations treat as a fresh start.
                    string state = thRecord.State ?? string.Empty;

                    GetNewRecordsResult res = tapIntegration.GetNewRecords(state);
                    // Null records leave the state unsaved. A non-null list, even an empty one,
                    // still saves the advanced state.
                    if (res.records != null)
                    {
                        foreach (var rec in res.records)
                        {
                            var record = new TapTickHistory
                            {
                                TapIntegrationId = tapIntegration.IntegrationId,
                                TapIdentity = rec.LocationPath,
                                Quantity = rec.Quantity,
                                RecordedTs = rec.Timestamp,
                                OriginalData = rec.RawInput
                            };

                            db.TapTickHists.Add(record);
                        }

                        thRecord.State = res.newState;
                        // The rows and the state are saved together, so a failure before this
                        // point leaves both unsaved and the same records are fetched again on the
                        // next run.
                        db.SaveChanges();
                    }

                    // Handle delay hint
                    if (res.delayHintSeconds > 0)
                    {
                        var schedule = JobManager.GetSchedule(tapIntegration.IntegrationId);
                        schedule.Disable();
                        // For example, a SmartTap rate limit returns a hint of 60, which pauses
                        // polling for a minute.
                        JobManager.AddJob(() => schedule.Enable(), (s) => s.ToRunOnceIn(res.delayHintSeconds).Seconds());
                    }
                }
                successiveErrors = 0;
            }
            catch (Exception ex)
            {
                ++successiveErrors;
                Log.Debug(ex, $"Unhandled exception in job {tapIntegration.IntegrationId}");

                // Disable job and try again some time
                var schedule = JobManager.GetSchedule(tapIntegration.IntegrationId);
                schedule.Disable();

                // Double the delay with each successive error, up to 80 seconds
                int retryInSeconds = 5;
                // Worked through, this gives 5 seconds on the first error, then 10, 20 and 40,
                // then 80 from the fifth error on, because i stops below 5.
                for (int i = 1; i < successiveErrors && i < 5; ++i)
                    retryInSeconds += retryInSeconds;

                Log.Information($"Temporarily disable job {tapIntegration.IntegrationId}, re-enabling in {retryInSeconds} seconds");
                JobManager.AddJob(() => schedule.Enable(), (s) => s.ToRunOnceIn(retryInSeconds).Seconds());
            }
        }
    }
}
