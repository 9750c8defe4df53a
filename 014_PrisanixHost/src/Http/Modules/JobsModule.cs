/*
 * Exposes scheduler jobs over HTTP: GET /api/RunJob/{name} finds a job by exact, case-sensitive
 * name in the shared SchedulerService instance and triggers it, answering 200 if found and 404
 * otherwise. GetJobs lists the named jobs as JobInfo items.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.Scheduler;
using Nancy;

namespace Prisanix.Host.Http.Modules
{
    public class JobsModule : NancyModule
    {
        public class JobInfo
        {
            public string Name { get; set; }
            public override string ToString()
            {
                return Name;
            }
        }
        
        public JobsModule()
        {
            Get["/api/RunJob/{name}"] = x =>
                RunJob(x.name) ? HttpStatusCode.OK : HttpStatusCode.NotFound;
        }

        private bool RunJob(string name)
        {
            if(name == null)
                return false;
            var job = SchedulerService.Instance.GetJobs().FirstOrDefault(x => x.Name == name);
            if (job == null)
                return false;
            // The 200 response only means a job with that name was found; TryDoJob's outcome is
            // not checked.
            SchedulerService.Instance.TryDoJob(job);
            return true;
        }

        public static List<JobInfo> GetJobs()
        {
            // Jobs with null or empty names are left out.
            return SchedulerService.Instance.GetJobs().Where(j => !string.IsNullOrEmpty(j.Name)).Select(j => new JobInfo {Name = j.Name}).ToList();
        }
    }
}
