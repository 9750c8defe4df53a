/*
 * Runs a Quartz job by invoking the service method named in its job settings with their
 * parameters, logging errors to the app context's log or else the Windows log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prisanix.Core;
using Prisanix.Host.Core;
using Prisanix.Log;
using Prisanix.Services;
using Quartz;

namespace Prisanix.Host
{
	public class SimpleJob : IJob
	{
		public virtual ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
		{
			// A value of another type yields null, which skips the job without logging.
			KAppContext appContext = context.JobDetail.JobDataMap["appcontext"] as KAppContext;
			JobSettings jobSettings = context.JobDetail.JobDataMap["jobsettings"] as JobSettings;
			
			try
			{
				if (appContext != null && jobSettings != null)
				{
					appContext.Log.Write(LogType.Message, "Входящее сообщение", 
						"Выполнение задания: " + jobSettings.Name, null);
					
					BaseService service = appContext.Services.GetService(jobSettings.ServiceName);
					MethodContext context1 = service.CreateContext(jobSettings.MethodName);
					// Parameters are set by name before the single Invoke call.
					foreach (ServiceParameter param in jobSettings.ServiceParameters)
						context1[param.Name].SetValue(param.Value);
				
					service.Invoke(context1);
				}
			}
			catch (Exception exception)
			{
				if (appContext != null && jobSettings != null)
				{
					appContext.Log.Write(LogType.Error, "Входящее сообщение", exception.Message, 
						new ExceptionData(exception));
				}
				else
					HostManager.LogErrorToWindows(exception);
			}
			// The default ValueTask is already complete, as the work ran synchronously.
			return default;
		}
	}
}
