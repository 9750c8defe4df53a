/*
 * Starts the desktop application and opens its first database context. An optional "trace"
 * command-line switch turns on trace logging. Main then sets WinForms rendering, registers the
 * server context factory and hands ServerConfig and CreateContext to the bootstrap, along with
 * callbacks that raise a SystemStart event and dispose the application context. CreateContext
 * builds a configurator context, adds it to KApp, then checks the server on a worker task, offers
 * to create a missing database and switches to the working context. Dialogs raised from that task
 * are marshalled to the form and waited on, and success runs only when nothing failed.
 */
using NLog;
using System;
using System.Linq;
using System.Windows.Forms;
using Prisanix.Server;
using Prisanix.Server.Database;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix;
using Prisanix.UI.WinForms.Controls;
using KApp = Prisanix.KApp;
using KAppContext = Prisanix.KAppContext;
using Prisanix.UI.Abstractions;

namespace Prisanix.Start
{
	using Prisanix.Server.Bootstrap;
	using Localization = Prisanix.UI.WinForms.Controls.Localization;

	public static class Program
	{
		static Logger TraceLog = LogManager.GetLogger("Trace"); //trace messages
		static Logger ErrorLog = LogManager.GetLogger("Error"); //error messages

		[STAThread]
		public static void Main()
		{
			try
			{
				//Включение трассировки, для каждого враппера настроен свой логер но для трейсинга свой...
				if (Utils.HaveCommandLineArgument("trace"))
				{
					// Only a rule whose name pattern is exactly "Trace" is changed; if none
					// exists, nothing is enabled but the reconfiguration below still runs.
					var traceRule = LogManager.Configuration.LoggingRules.FirstOrDefault(r => r.LoggerNamePattern == "Trace");
					if (traceRule != null)
						traceRule.EnableLoggingForLevel(LogLevel.Trace);

					// Loggers already obtained, such as the static TraceLog, keep their old levels
					// until this reapplies the changed rules.
					LogManager.ReconfigExistingLoggers();
				}

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				ServerBootstrapService.RegisterDefaultServerContextFactory(true);

				ApplicationBootstrap.StartApplication(typeof(ServerConfig), CreateContext, () =>
				{
					KApp.Context.Events.RaiseEvent(new Prisanix.Events.EventData("SystemStart"));
				}, () =>
				{
					KApp.Context.Dispose();
				});

			}
			catch (Exception ex)
			{
				// Only one level of inner exception is shown: "A" with inner "B" gives "A\nB".
				var msg = ex.Message + (ex.InnerException != null ? "\n" + ex.InnerException.Message : string.Empty);
				// Falls back to a plain MessageBox when no UI service has been registered to show
				// the error.
				if (UiServices.IsRegistered)
					UiServices.Current.Dialogs.ShowError(msg);
				else
					MessageBox.Show(msg, Localization.LocalHelper.GetLocalString("#Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);

				//лог запуска
				ApplicationBootstrap.LogErrorToWindows(ex);
			}
		}

		/// <summary>
		/// The bootstrap's callback for opening a context: form owns every dialog and is the target
		/// for marshalling calls from the worker task. Either fail or success is signalled, except
		/// when the configurator is not a ServerConfigurator.
		/// </summary>
		private static void CreateContext(Form form, Action success, Action fail)
		{
			// A failure reported by fail stops success from being called after the check.
			bool failed = false;
			var reportFailure = fail;
			// After this, fail is never null, so the later null checks always pass; the original
			// callback may still be null.
			fail = () => { failed = true; reportFailure?.Invoke(); };
			Prisanix.Server.KServerContext context;
			// Clone config before using it in Task to avoid later changes of it during task execution
			var config = (ServerConfig)ApplicationBootstrap.Config.Clone();
			// Descriptors are built from the cloned config, so they match the connection string
			// used below.
			var workFolderDescriptors = ToWorkFolderDescriptors(config.GetWorkFolders());
			try
			{
				TraceLog.Trace("Creation context for database checking");
				// Each module error is logged and reported, then the user is asked; Yes returns
				// true to retry, No returns false.
				context = ServerBootstrapService.CreateConfiguratorContextWithModuleRetry(
					config.BuildConnectionString(),
					workFolderDescriptors,
					ServerConfigurator.ConfiguratorContextName,
					onModulesError: (ex) =>
					{
						ErrorLog.Error(ex);
						new WebApi().SendError(ex.Message, ex.ToString(), ex.StackTrace, "");
						var msg = string.Format(
							Localization.LocalHelper.GetLocalString("#SelectDatabase/ErrorOnModuleDeploying"),
							ex.Message);
						var answer = UiServices.Current.Dialogs.Show(
							msg,
							Localization.LocalHelper.GetLocalString("#Error"),
							UiDialogButtons.YesNo,
							UiMessageIcon.Error, form);
						return answer == UiDialogResult.Yes;  // true = retry
					});
			}
			catch (Exception e)
			{
				ErrorLog.Error(e);
				UiServices.Current.Dialogs.ShowError(
					Localization.LocalHelper.GetLocalString("#SelectDatabase/ErrorOnCreateContext") + " " + e.Message, owner: form);
				// Returning here starts no task, so success is never called.
				if (fail != null)
					fail();
				// сбор статистики ошибок
				new WebApi().SendError(e.Message, e.ToString(), e.StackTrace, "");
				return;
			}

			TraceLog.Trace("Add context to application");
			KApp.AddContext(context);

			var configurator = context.Configurator;
			var serverConfigurator = configurator as ServerConfigurator;
			// Any other configurator ends the method without calling success or fail.
			if (serverConfigurator == null) return;

			TraceLog.Trace("Start of task");
			// The continuation is scheduled on the calling thread's synchronization context, so
			// this method must run on a thread that has one, normally the UI thread.
			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				DatabaseConnectionCheckResult checkResult;
				try
				{
					checkResult = ServerBootstrapService.CheckDatabaseConnection(serverConfigurator);
					if (checkResult.IsServerUnreachable) // server not found. no continue
					{
						TraceLog.Trace("Unavailable server error processing");
						// Waiting on the handle blocks the worker until the dialog has closed and
						// fail has run, so the return below follows them.
						form.BeginInvoke(new Action(() =>
						{
							UiServices.Current.Dialogs.ShowError(
								Localization.LocalHelper.GetLocalString("#SelectDatabase/ServerUnreachable"),
								owner: form);
							if (fail != null)
								fail();
						})).AsyncWaitHandle.WaitOne();
						return;
					}

					TraceLog.Trace("Server available, go on");

				}
				catch (Exception ex)
				{
					ErrorLog.Error(ex);
					new WebApi().SendError(ex.Message, ex.ToString(), ex.StackTrace, "");
					form.BeginInvoke(new Action(() =>
					{
						UiServices.Current.Dialogs.ShowError(
							Localization.LocalHelper.GetLocalString("#SelectDatabase/UnknownError"),
							owner: form);
						if (fail != null)
							fail();
					})).AsyncWaitHandle.WaitOne();
					return;
				}

				TraceLog.Trace("Check database connect");
				if (ServerBootstrapService.NeedsDatabaseCreation(checkResult, serverConfigurator))// проверка наличия базы в случае подключения к локальному серверу
				{
					TraceLog.Trace("Database unavailable");
					// Abort is the default, so if the dialog yields no answer the non-Yes branch
					// treats it as a refusal and calls fail.
					var answer = UiDialogResult.Abort;
					form.BeginInvoke(new Action(() =>
					{
						answer =
							UiServices.Current.Dialogs.Show(
								Localization.LocalHelper.GetLocalString("#SelectDatabase/CreateDatabaseQuestion"),
								Localization.LocalHelper.GetLocalString("#Warning"), UiDialogButtons.YesNo,
								UiMessageIcon.Warning, form);
					})).AsyncWaitHandle.WaitOne();
					if (answer == UiDialogResult.Yes) // create database
					{
						TraceLog.Trace("Try to create database");
						try
						{
							ServerBootstrapService.CreateDatabase(serverConfigurator, context); // Create database


							form.BeginInvoke(new Action(() =>
							{
								UiServices.Current.Dialogs.Show(
									Localization.LocalHelper.GetLocalString("#SelectDatabase/DatabaseCreated"),
									null, UiDialogButtons.Ok, owner: form);
							})).AsyncWaitHandle.WaitOne();

						}
						catch (Exception ex)
						{

							new WebApi().SendError(ex.Message, ex.ToString(), ex.StackTrace, "");
							form.BeginInvoke(new Action(() =>
							{
								UiServices.Current.Dialogs.ShowError(
									Localization.LocalHelper.GetLocalString("#SelectDatabase/ErrorOnCreateDatabase") +
									"(" + ex.Message + ").", owner: form);
							})).AsyncWaitHandle.WaitOne();
							// Here fail is queued to the UI thread without waiting, unlike the
							// other paths.
							if (form.InvokeRequired && fail != null)
								form.BeginInvoke(fail);
							else if (fail != null)
								fail();
							return;
						}
					}
					else
					{
						if (form.InvokeRequired && fail != null)
							form.BeginInvoke(fail);
						else if (fail != null)
							fail();
						return;
					}
				}

				try
				{
					TraceLog.Trace("Try to create working context");
					// Runs only after the server check passed and any needed database was created.
					ServerBootstrapService.SwitchToWorkingContext(context, "");
					TraceLog.Trace("Context created as default");
				}
				catch (Exception e)
				{
					ErrorLog.Error(e);
					new WebApi().SendError(e.Message, e.ToString(), e.StackTrace, "");
					form.BeginInvoke(new Action(() =>
					{
						UiServices.Current.Dialogs.ShowError(e.Message, owner: form);
						if (fail != null)
							fail();
					})).AsyncWaitHandle.WaitOne();
					// Rethrowing faults the task, so t.Exception is set and the continuation skips
					// success.
					throw;
				}
			}).ContinueWith(t =>
			{
				// success follows only a check that ran to the end: a rethrow or an earlier fail()
				// suppresses it.
				if (t.Exception == null && !failed && success != null) success();
			}, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>
		/// Convert App-specific WorkFolder list to generic WorkFolderDescriptor list
		/// </summary>
		private static WorkFolderDescriptor[] ToWorkFolderDescriptors(
			System.Collections.Generic.IEnumerable<Prisanix.UI.WinForms.Controls.WorkFolder> workFolders)
		{
			// Copies Use, Path and AfterModules one to one; an empty list gives an empty array.
			return workFolders
				.Select(f => new WorkFolderDescriptor
				{
					Use = f.Use,
					Path = f.Path,
					AfterModules = f.AfterModules
				})
				.ToArray();
		}
	}
}
