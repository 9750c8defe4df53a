/*
 * Runs cron-scheduled jobs from one shared instance. Start launches a background loop that, every
 * 500 ms, copies the job list under a lock, runs each due job that is not already in progress, and
 * moves its NextRun to the next cron occurrence. Jobs live in one list guarded by _syncObj. AddJob
 * computes a job's first NextRun when it is added. Stop cancels the loop and then waits on the
 * jobs' tasks.
 */
using System.Threading;
using Cronos;

namespace Prisanix.Scheduler;

public class SchedulerService
{
    private object _syncObj = new object();
    private List<JobContainer> _jobs = new List<JobContainer>();
    /// <summary>
    /// Non-null while the polling loop is started; Start and Stop use it as the running flag.
    /// </summary>
    private CancellationTokenSource _tokenSource;

    public static SchedulerService Instance => Nested.instance;

    public void Start()
    {
        // Calling Start again while the loop is running does nothing.
        if (_tokenSource != null)
        {
            return;
        }

        _tokenSource = new CancellationTokenSource();
        var ct = _tokenSource.Token;

        Task.Factory.StartNew(async () =>
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // The loop checks jobs about twice a second, and cancellation ends it before the
                // next check.
                await Task.Delay(500);

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }

                ProcessJobs();
            }
        }, _tokenSource.Token);
    }

    public void Stop()
    {
        _tokenSource?.Cancel();
        _tokenSource = null;
        WaitAll();
    }

    public void WaitAll()
    {
        lock (_syncObj)
        {
            foreach (var item in _jobs)
            {
                item.Task?.Wait();
            }
        }
    }

    public void Clear()
    {
        lock (_syncObj)
        {
            _jobs.Clear();
        }
    }

    public void RemoveJob(Job job)
    {
        if (job == null)
            return;

        lock (_syncObj)
        {
            _jobs.RemoveAll(container => container.Job == job);
        }
    }

    public bool IsRunning(Job job, out DateTimeOffset? startedAt)
    {
        startedAt = null;

        if (job == null)
            return false;

        lock (_syncObj)
        {
            var container = _jobs.FirstOrDefault(item => item.Job == job);

            if (container == null || !container.IsInProgress)
            {
                return false;
            }

            startedAt = container.StartedAt;
            return true;
        }
    }

    public List<Job> GetJobs()
    {
        List<Job> jobs;

        lock (_syncObj)
        {
            jobs = _jobs.Select(j => j.Job).ToList();
        }

        return jobs;
    }

    public void TryDoJob(Job job)
    {
        JobContainer jobContainer = null;

        lock (_syncObj)
        {
            jobContainer = _jobs.FirstOrDefault(c => c.Job == job);
        }

        if (jobContainer != null && !jobContainer.IsInProgress)
        {
            jobContainer.DoJob(this);
        }
    }

    private void ProcessJobs()
    {
        List<JobContainer> jobs = null;

        lock (_syncObj)
        {
            // Works on a snapshot, so jobs run outside the lock and the list can change meanwhile.
            jobs = _jobs.ToList();
        }

        DateTimeOffset now = this.GetNowWithoutMilliseconds();

        foreach (var jobContainer in jobs)
        {
            // When the cron expression has no further occurrence, NextRun is null. That makes diff
            // null and the comparison false, so the loop never runs that job.
            TimeSpan? diff = now - jobContainer.NextRun;

            if (diff >= TimeSpan.Zero)
            {
                // A job still running when it falls due is skipped for that occurrence, but its
                // NextRun still advances.
                if (!jobContainer.IsInProgress)
                {
                    jobContainer.DoJob(this);
                }

                jobContainer.NextRun = GetNextOccurrence(now, jobContainer.Job.Cron);
            }
        }
    }

    public DateTimeOffset GetNowWithoutMilliseconds()
    {
        var now = DateTimeOffset.Now;
        // Truncates to whole seconds, e.g. 10:15:07.842 becomes 10:15:07.000, to match cron's
        // one-second granularity.
        return new DateTimeOffset(now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, now.Offset);
    }

    internal void JobIsComplete(Job job)
    {
    }

    public DateTimeOffset? GetNextOccurrence(DateTimeOffset now, string cron)
    {
        var fields = cron.Split(' ');

        // Cronos returns null when no occurrence can be found.
        return CronExpression
            .Parse(string.Join(" ", fields.Take(Math.Min(6, fields.Length)).ToArray()), fields.Length > 5 ? CronFormat.IncludeSeconds : CronFormat.Standard)
            .GetNextOccurrence(now, TimeZoneInfo.Local);
    }

    public void AddJob(Job job)
    {
        lock (_syncObj)
        {
            _jobs.Add(new JobContainer
            {
                Job = job,
                NextRun = GetNextOccurrence(GetNowWithoutMilliseconds(), job.Cron)
            });
        }
    }

    public void AddEverySecondsJob(int seconds, Action callback)
    {
        // Six fields, so the first field counts seconds. A value of 15 fires at :00, :15, :30 and
        // :45.
        AddJob(new Job(string.Empty, $"*/{seconds} * * * * *", callback));
    }

    public void AddEveryMinutesJob(int minutes, Action callback)
    {
        AddJob(new Job(string.Empty, $"*/{minutes} * * * *", callback));
    }

    class Nested
    {
        // Explicit static constructor to tell C# compiler
        // not to mark type as beforefieldinit
        static Nested()
        {
            instance = new SchedulerService();
        }

        internal static readonly SchedulerService instance;
    }
}
