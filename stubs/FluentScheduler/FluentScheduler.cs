// Replacement for the FluentScheduler package, which no registry here serves: only the members
// the tap service calls, on real System.Threading timers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FluentScheduler
{
    public interface IJob
    {
        void Execute();
    }

    public class Registry
    {
        internal readonly List<Schedule> Schedules = new List<Schedule>();
        private bool nonReentrantAsDefault;

        public void NonReentrantAsDefault()
        {
            nonReentrantAsDefault = true;
        }

        public Schedule Schedule(Action job)
        {
            var schedule = new Schedule(job);
            if (nonReentrantAsDefault)
                schedule.NonReentrant();
            Schedules.Add(schedule);
            return schedule;
        }
    }

    public class Schedule
    {
        private readonly Action job;
        private TimeSpan dueTime;
        private TimeSpan period = Timeout.InfiniteTimeSpan;
        private bool nonReentrant;
        private Timer timer;
        private int running;
        private volatile bool stopped;

        internal Schedule(Action job)
        {
            this.job = job;
        }

        public string Name { get; private set; }
        public bool Disabled { get; private set; }
        internal bool Running => running > 0;

        public Schedule WithName(string name)
        {
            Name = name;
            return this;
        }

        /// <summary>
        /// A run that falls due while the previous one is still busy is skipped.
        /// </summary>
        public Schedule NonReentrant()
        {
            nonReentrant = true;
            return this;
        }

        public void ToRunNow()
        {
            dueTime = TimeSpan.Zero;
        }

        /// <summary>
        /// Every interval, the first run one interval after the start.
        /// </summary>
        public TimeUnit ToRunEvery(int interval)
        {
            return new TimeUnit(span => dueTime = period = span, interval);
        }

        /// <summary>
        /// Once, after the interval; the schedule is then removed.
        /// </summary>
        public TimeUnit ToRunOnceIn(int interval)
        {
            return new TimeUnit(span => dueTime = span, interval);
        }

        public void Disable()
        {
            Disabled = true;
        }

        public void Enable()
        {
            Disabled = false;
        }

        internal void Start()
        {
            timer = new Timer(_ => Run(), null, dueTime, period);
        }

        internal void Stop()
        {
            stopped = true;
            timer?.Dispose();
        }

        private void Run()
        {
            // Counted before the checks, so StopAndBlock either waits for this run or the run sees
            // the stop.
            int runs = Interlocked.Increment(ref running);
            try
            {
                if ((runs == 1 || !nonReentrant) && !Disabled && !stopped)
                    job();
            }
            catch (Exception)
            {
                // A failing job must not end the process; it runs again at its next time.
            }
            finally
            {
                Interlocked.Decrement(ref running);
                // A run-once schedule stays listed while it runs, so StopAndBlock waits for it.
                if (period == Timeout.InfiniteTimeSpan)
                    JobManager.Remove(this);
            }
        }
    }

    public class TimeUnit
    {
        private readonly Action<TimeSpan> setInterval;
        private readonly int amount;

        internal TimeUnit(Action<TimeSpan> setInterval, int amount)
        {
            this.setInterval = setInterval;
            this.amount = amount;
        }

        public void Seconds()
        {
            setInterval(TimeSpan.FromSeconds(amount));
        }
    }

    public static class JobManager
    {
        private static readonly List<Schedule> schedules = new List<Schedule>();
        private static bool started;

        public static void Initialize(Registry registry)
        {
            lock (schedules)
                schedules.AddRange(registry.Schedules);
        }

        public static void Start()
        {
            lock (schedules)
            {
                started = true;
                schedules.ForEach(s => s.Start());
            }
        }

        /// <summary>
        /// Stops every timer, then waits until no job is running any more.
        /// </summary>
        public static void StopAndBlock()
        {
            List<Schedule> stopped;
            lock (schedules)
            {
                started = false;
                stopped = schedules.ToList();
                schedules.Clear();
            }
            stopped.ForEach(s => s.Stop());
            while (stopped.Any(s => s.Running))
                Thread.Sleep(50);
        }

        public static void AddJob(Action job, Action<Schedule> schedule)
        {
            var added = new Schedule(job);
            schedule(added);
            lock (schedules)
            {
                schedules.Add(added);
                if (started)
                    added.Start();
            }
        }

        public static void AddJob(IJob job, Action<Schedule> schedule)
        {
            AddJob(job.Execute, schedule);
        }

        public static Schedule GetSchedule(string name)
        {
            lock (schedules)
                return schedules.FirstOrDefault(s => s.Name == name);
        }

        internal static void Remove(Schedule schedule)
        {
            lock (schedules)
                schedules.Remove(schedule);
        }
    }
}
