/*
 * Drives PollIntegrationJob against a fake integration whose GetNewRecords answer each step sets.
 * The tests check the saved tick rows and state, and that the FluentScheduler schedule named by
 * the integration id is disabled after a delay hint or a failure. The second test also routes
 * Serilog into this class to read the delays the job logs.
 */
using FluentScheduler;
using LorraVex.Entities;
using LorraVex.TapIntegration;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LorraVex.Tests
{
    public class PollIntegrationJobTests : ILogEventSink
    {
        private readonly List<string> messages = new List<string>();

        private class Integration : TapIntegerationBase
        {
            /// <summary>
            /// Set before each Execute; GetNewRecords ignores the state it is given and returns
            /// whatever this gives, or lets its exception through.
            /// </summary>
            public Func<GetNewRecordsResult> Poll;

            public Integration(string id) : base(id) { }
            public override string Vendor => "vendor";
            public override string Protocol => "protocol";
            public override GetNewRecordsResult GetNewRecords(string serializedState) => Poll();
        }

        public void Emit(LogEvent logEvent)
        {
            lock (messages)
                messages.Add(logEvent.RenderMessage());
        }

        private static PollIntegrationJob Register(Integration integration)
        {
            using (var db = BootStrapper.Resolve<QContext>())
            {
                // The first test reads the saved state back from this row, so the row is added
                // before any Execute.
                db.TapIntegration.Add(new Entities.TapIntegration { TapIntegrationId = integration.IntegrationId, Vendor = "v", Protocol = "p" });
                db.SaveChanges();
            }
            var job = new PollIntegrationJob(integration);
            // The hour-long interval keeps the scheduler from running the job by itself during a
            // test, and the name lets GetSchedule find it by integration id.
            JobManager.AddJob(job, s => s.WithName(integration.IntegrationId).ToRunEvery(3600).Seconds());
            return job;
        }

        [Fact]
        public void SavesRecordsWithStateAndPausesOnDelayHint()
        {
            TestDatabase.Reset();
            var integration = new Integration("records");
            var job = Register(integration);
            var record = new TransactionRecord { LocationPath = "1\\2", Quantity = 3, Timestamp = DateTimeOffset.UtcNow, RawInput = "raw" };

            integration.Poll = () => new GetNewRecordsResult { records = new List<TransactionRecord> { record }, newState = "saved" };
            job.Execute();
            // Records are null here and only the delay hint is set; the assertions below show that
            // this newState is not stored and that the schedule ends up disabled.
            integration.Poll = () => new GetNewRecordsResult { records = null, newState = "not saved", delayHintSeconds = 60 };
            job.Execute();

            var row = TestDatabase.Query(db => db.TapTickHists.Single());
            Assert.Equal(("records", "1\\2", 3, "raw"), (row.TapIntegrationId, row.TapIdentity, row.Quantity, row.OriginalData));
            Assert.Equal("saved", TestDatabase.Query(db => db.TapIntegration.Find("records").State));
            Assert.True(JobManager.GetSchedule("records").Disabled);
        }

        [Fact]
        public void FailingPollIsDisabledAndReenabledWithDoublingDelay()
        {
            TestDatabase.Reset();
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
            JobManager.Start();
            var integration = new Integration("failing") { Poll = () => throw new TimeoutException() };
            var job = Register(integration);

            job.Execute();
            var schedule = JobManager.GetSchedule("failing");
            Assert.True(schedule.Disabled);
            // The first failure's delay is 5 seconds, so the schedule should be enabled again
            // within this 7-second wait.
            TestDatabase.WaitUntil(() => !schedule.Disabled, 7);

            for (int i = 0; i < 5; ++i)
                job.Execute();
            integration.Poll = () => new GetNewRecordsResult();
            job.Execute();
            integration.Poll = () => throw new TimeoutException();
            job.Execute();

            // Takes the last word but one of each "Temporarily disable" message, which is the
            // logged delay.
            var delays = messages.Where(m => m.StartsWith("Temporarily disable")).Select(m => m.Split(' ').Reverse().Skip(1).First());
            // The first six failures give 5, 10, 20, 40, 80 and 80, where the delay stops
            // doubling; after the success, the next failure starts again at 5.
            Assert.Equal(new[] { "5", "10", "20", "40", "80", "80", "5" }, delays);
            JobManager.StopAndBlock();
        }
    }
}
