/*
 * Wraps a Job with its run state and runs the callback on a background task, logging any exception
 * and then reporting completion to the scheduler service.
 */
using NLog;
using System;
using System.Threading.Tasks;

namespace Prisanix.Scheduler;

internal class JobContainer
{
	public Job Job { get; set; }

	public Task Task { get; set; }

	public DateTimeOffset? NextRun { get; set; }

	public DateTimeOffset? StartedAt { get; private set; }

	public volatile bool IsInProgress;

	public void DoJob(SchedulerService service)
	{
		// A trigger that arrives while the previous run is still going is dropped, not queued.
		if (IsInProgress)
		{
			return;
		}

		IsInProgress = true;
		StartedAt = DateTimeOffset.Now;
		Task = Task.Factory.StartNew(() =>
		{
			try
			{
				Job.Callback?.Invoke();
			}
			catch (Exception e)
			{
				LogManager.GetLogger("Error").Error(e.ToString());
			}
			finally
			{
				// Reset in finally so a callback that throws still frees the job for its next run.
				IsInProgress = false;
				StartedAt = null;
				service.JobIsComplete(Job);
			}
		});
	}
}
