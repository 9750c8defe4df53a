using System.Collections.Generic;
using Prisanix.Scheduler;
using Quartz;

namespace Prisanix.Host.Core;

/// <summary>
/// The scheduled jobs of the host: Quartz (served for net10.0 only) runs each job of Host.setting
/// as a <see cref="SimpleJob"/>.
/// </summary>
public static partial class HostManager
{
    private static IScheduler _jobScheduler;
    private static readonly List<Job> _namedJobs = new();
    private static bool _jobsPaused;

    public static void PauseJobs()
    {
        _jobsPaused = true;
        _jobScheduler?.Standby().GetAwaiter().GetResult();
    }

    public static void ResumeJobs()
    {
        _jobsPaused = false;
        _jobScheduler?.Start().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Schedules the jobs of <see cref="Settings"/> as <see cref="SimpleJob"/>s in Quartz, in the
    /// current context; each named job is also listed in the SchedulerService, where JobsModule
    /// (/api/RunJob/{name}) finds it and has Quartz run it at once. Paused jobs stay paused.
    /// </summary>
    private static void ScheduleJobs()
    {
        StopJobs();
        _jobScheduler = QuartzSchedulerBuilder.Create().BuildScheduler().GetAwaiter().GetResult();
        foreach (var jobSettings in Settings.Jobs)
        {
            var data = new JobDataMap { ["appcontext"] = KApp.Context, ["jobsettings"] = jobSettings };
            var job = JobBuilder.Create<SimpleJob>().WithIdentity(jobSettings.Name).UsingJobData(data).Build();
            var trigger = TriggerBuilder.Create().WithCronSchedule(jobSettings.Cron).Build();
            _jobScheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
            var scheduler = _jobScheduler;
            var named = new Job(jobSettings.Name, jobSettings.Cron, () => scheduler.TriggerJob(job.Key).GetAwaiter().GetResult());
            _namedJobs.Add(named);
            SchedulerService.Instance.AddJob(named);
        }

        if (!_jobsPaused)
            _jobScheduler.Start().GetAwaiter().GetResult();
    }

    private static void StopJobs()
    {
        foreach (var job in _namedJobs)
            SchedulerService.Instance.RemoveJob(job);
        _namedJobs.Clear();
        _jobScheduler?.Shutdown(true).GetAwaiter().GetResult();
        _jobScheduler = null;
    }
}
