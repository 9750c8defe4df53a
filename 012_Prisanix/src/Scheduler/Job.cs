/*
 * Holds a job's name, cron expression and callback; the two-argument constructor leaves the name
 * empty, and Key can be set by anyone.
 */
using System;

namespace Prisanix.Scheduler;

public class Job(string name, string cron, Action callback)
{
	public string Name { get; protected set; } = name;

	public string Cron { get; protected set; } = cron;

	public Action Callback { get; protected set; } = callback;

	public string Key { get; set; }

	public Job(string cron, Action callback)
		: this(string.Empty, cron, callback)
	{
	}
}
