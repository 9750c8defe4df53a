/*
 * Starts the WinForms application through a fixed chain of stages: environment setup,
 * configuration choice, login with user locking, an optional database schema update, and main-form
 * creation. ApplicationStartupPipeline.Run calls the stages in that order. KApp.Context is created
 * by the caller's context factory during configuration choice, and the login and schema stages
 * read it. ApplicationBootstrapState carries the chosen configuration and the user-lock flag
 * between stages; the finally block in Run uses that flag to release the user lock. Global
 * exception handlers log failures and echo them to the console once a main form exists.
 */
using System;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Log;
using Prisanix.UI.Abstractions;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.BarCodeScaner;
using Prisanix.UI.WinForms.Controls.Forms;
using System.Threading.Tasks;
using Prisanix.UI.WinForms.Controls.Localization;
using System.Security.Principal;
using Prisanix.Database;
using Prisanix.UI.WinForms.Controls.Dialogs;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Linq;
using System.Resources;
using Prisanix.Users;
using Prisanix.Devices;

namespace Prisanix.UI.WinForms.Controls.Bootstrap
{
    internal static class ApplicationBootstrapHandlers
    {
        /// <summary>
        /// Logs the exception to the context log when a context exists, then echoes it as an error
        /// console message if the main form exists; any failure inside the handler is discarded.
        /// </summary>
        internal static void ApplicationOnThreadException(object sender, System.Threading.ThreadExceptionEventArgs threadExceptionEventArgs)
        {
            try
            {
                if (KApp.Context != null)
                    KApp.Context.Log.WriteError(threadExceptionEventArgs.Exception);

                // An OverflowException whose text mentions InputLanguage.get_Culture is still
                // logged, but it gets no console message.
                if (threadExceptionEventArgs.Exception is System.OverflowException &&
                    threadExceptionEventArgs.Exception.ToString().Contains(@"System.Windows.Forms.InputLanguage.get_Culture"))
                    return;

                if (ControlsHelper.MainForm != null)
                {
                    ConsoleMessage message = new ConsoleMessage
                    {
                        Message = threadExceptionEventArgs.Exception.Message,
                        Details = threadExceptionEventArgs.Exception.ToString(),
                        Type = MessageType.Error,
                    };

                    ApplicationBootstrap.WriteToConsole(null, message);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Works like the thread handler, but ExceptionObject need not be an Exception: the cast
        /// then passes null to WriteError, and the console message carries
        /// ExceptionObject.ToString() with no separate details.
        /// </summary>
        internal static void CurrentDomainOnUnhandledException(object sender,
            UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            try
            {
                if (KApp.Context != null)
                    KApp.Context.Log.WriteError(unhandledExceptionEventArgs.ExceptionObject as Exception);

                if (ControlsHelper.MainForm != null)
                {
                    ConsoleMessage message = new ConsoleMessage
                    {
                        Message = unhandledExceptionEventArgs.ExceptionObject.ToString(),
                        Type = MessageType.Error,
                    };

                    ApplicationBootstrap.WriteToConsole(null, message);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Static state shared by the stages: Config is set during configuration choice and read by the
    /// login scanner; the lock flag is set after a successful login and checked by ReleaseUserLock.
    /// </summary>
    internal static class ApplicationBootstrapState
    {
        private static BaseConfig _config;
        private static bool _locked;

        public static BaseConfig Config => _config;

        public static bool IsLocked => _locked;

        public static void SetConfig(BaseConfig config)
        {
            _config = config;
        }

        public static void SetLocked(bool locked)
        {
            _locked = locked;
        }
    }

    public sealed class ApplicationStartupOptions
    {
        public Type ConfigType { get; set; }
        /// <summary>
        /// Receives the form to post through, a completion callback and a progress-clearing
        /// callback; ConfigurationSelectionStage passes both callbacks, SchemaUpdateStage passes
        /// null for both.
        /// </summary>
        public Action<Form, Action, Action> ContextFactory { get; set; }
        public Action BeforeCreateMainForm { get; set; }
        public Action Exit { get; set; }
        public int BroadcastPort { get; set; }
    }

    public sealed class ApplicationStartupPipeline
    {
        /// <summary>
        /// Throws ArgumentNullException for null options. Any exception from the stages is passed
        /// to LogErrorToWindows and rethrown, so Exit runs only when every stage returns normally.
        /// </summary>
        public void Run(ApplicationStartupOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            try
            {
                EnvironmentBootstrapStage.Initialize();
                ConfigurationSelectionStage.Run(options.ConfigType, options.ContextFactory);
                // The factory is expected to have created KApp.Context during configuration
                // choice; the login stage cannot work without it.
                if (KApp.Context == null)
                {
                    ApplicationBootstrap.ExitFromApplication();
                }

                var splashForm = ControlsHelper.CreateAndShowSplashForm();
                try
                {
                    AuthenticationStage.Run(options.ConfigType, options.ContextFactory, splashForm);
                    ShellBootstrapStage.Run(options.BeforeCreateMainForm, splashForm);
                }
                finally
                {
                    // Runs even when login or main-form creation throws, but it clears the user
                    // lock only if login had set the lock flag.
                    AuthenticationStage.ReleaseUserLock();
                }

                options.Exit?.Invoke();
            }
            catch (Exception ex)
            {
                ApplicationBootstrap.LogErrorToWindows(ex);
                throw;
            }
        }
    }

    internal static class EnvironmentBootstrapStage
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        // ReSharper disable once InconsistentNaming
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Calling this twice attaches each exception handler twice; the handlers are in place
        /// before LoadControls and before every later stage.
        /// </summary>
        internal static void Initialize()
        {
            UiServices.Register(new Services.WinFormsUiServices());
            Prisanix.Core.Utils.AppName = ApplicationBootstrap.GetApplicationName();
            Prisanix.UI.Abstractions.Settings.LocalUserParameter.ResolveApplicationName = ApplicationBootstrap.GetApplicationName;
            string commonAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            if (!System.IO.Directory.Exists(System.IO.Path.Combine(commonAppDataPath, Settings.Default.CommonAppPath)))
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(commonAppDataPath, Settings.Default.CommonAppPath));
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                SetProcessDPIAware();
            System.Windows.Forms.Application.ThreadException += ApplicationBootstrapHandlers.ApplicationOnThreadException;
            AppDomain.CurrentDomain.UnhandledException += ApplicationBootstrapHandlers.CurrentDomainOnUnhandledException;
            ControlsHelper.LoadControls();
        }
    }

    internal static class ConfigurationSelectionStage
    {
        /// <summary>
        /// A "config" command-line argument that matches a configuration skips the dialog, and the
        /// factory then runs against a hidden form; otherwise the user picks a configuration in the
        /// dialog and the factory runs from its OK handler.
        /// </summary>
        internal static void Run(Type configType, Action<Form, Action, Action> contextFactory)
        {
            SelectForm selectForm = new SelectForm
            {
                ConfigType = configType
            };
            selectForm.Init();
            string startConfigName = Prisanix.Core.Utils.GetCommandLineArgument("config");
            if (startConfigName != null)
            {
                // Matching is case-insensitive on Name, so "shop" selects a config named "Shop";
                // with no match FirstOrDefault gives null and the dialog is shown.
                ApplicationBootstrapState.SetConfig(selectForm.Configs.FirstOrDefault(conf =>
                    conf.Name.Equals(startConfigName, StringComparison.OrdinalIgnoreCase)));
            }

            if (ApplicationBootstrapState.Config == null)
            {
                selectForm.OnOk += () =>
                {
                    // The first callback closes the dialog, which ends ShowDialog; the second only
                    // clears the form's progress, leaving the dialog open for another choice.
                    ApplicationBootstrapState.SetConfig(selectForm.SelectedConfig);
                    contextFactory?.Invoke(selectForm, () => { selectForm.Close(); },
                        () => selectForm.ClearProgress());
                };
                selectForm.ShowDialog();
            }
            else
            {
                // With no dialog open, this loop pumps messages until the factory calls either
                // callback; a factory that never calls back blocks startup. The factory posts its
                // questions to the form, which needs a window handle for that though it is not shown.
                _ = selectForm.Handle;
                bool stop = false;
                contextFactory?.Invoke(selectForm, () => { stop = true; }, () => { stop = true; });
                while (!stop)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
            }

            selectForm.Dispose();
        }
    }

    internal static class AuthenticationStage
    {
        /// <summary>
        /// Repeats login until the user holds the session lock and the schema either needs no
        /// update or has been updated by an admin. autoLoginSkipped becomes true after any rejected
        /// attempt and is passed to TryAutoLogin on the next pass.
        /// </summary>
        internal static void Run(Type configType, Action<Form, Action, Action> contextFactory, SplashForm splashForm)
        {
            bool loggedIn = false;
            bool autoLoginSkipped = false;
            while (!loggedIn)
            {
                using (LoginForm loginForm = new LoginForm())
                {
                    ScanerUtils.StartScaner(ApplicationBootstrapState.Config, loginForm);
                    // When auto-login succeeds the dialog is not shown; when auto-login fails and
                    // the dialog is cancelled, ExitFromApplication is called.
                    if (!loginForm.TryAutoLogin(autoLoginSkipped) &&
                            loginForm.ShowDialog(splashForm) != DialogResult.OK)
                        ApplicationBootstrap.ExitFromApplication();
                    ScanerUtils.Clear();
                }

                if (splashForm != null)
                    splashForm.Status = LocalHelper.GetLocalString("#Utils/IsLoading");
                // Lets the splash form repaint its new status before the lock calls.
                System.Windows.Forms.Application.DoEvents();
                Guid userCode = KApp.Context.Users.CurrentUser.Code;
                if (!KApp.Context.Lock.TryLockUser(userCode))
                {
                    // When the lock fails, the lock is announced through an UpdateLockEventData
                    // event, the code waits two event-check intervals, clears locks and tries once
                    // more; a second failure alerts the user and restarts login.
                    KApp.Context.Events.RaiseEvent(new UpdateLockEventData(userCode));
                    System.Threading.Thread.Sleep(EventManager.CheckEventsInterval * 2);
                    // .Seconds is the seconds component of the waited span, so a 2,500 ms span
                    // gives 2 and ClearLocks receives 3.
                    KApp.Context.Lock.ClearLocks(TimeSpan.FromMilliseconds(EventManager.CheckEventsInterval * 2).Seconds + 1);
                    if (!KApp.Context.Lock.TryLockUser(userCode))
                    {
                        UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#Utils/UserAlreadyConnected"));
                        autoLoginSkipped = true;
                        continue;
                    }
                }

                loggedIn = true;
                if (!ApplicationBootstrap.IsDbStructureChanged(KApp.Context))
                {
                    // loggedIn is already true, so continue ends the loop with no schema update.
                    continue;
                }

                if (!KApp.Context.Users.CurrentUser.IsAdmin())
                {
                    UiServices.Current.Dialogs.Warn(LocalHelper.GetLocalString("#Utils/NeedAdminForUpdateDatabase"));
                    // A non-admin is not allowed to apply pending schema changes, so the lock just
                    // taken is released and login restarts with auto-login skipped.
                    KApp.Context.Lock.ClearLocks(KApp.Context.Users.CurrentUser.Code, 0);
                    loggedIn = false;
                    autoLoginSkipped = true;
                    continue;
                }

                SchemaUpdateStage.Run(KApp.Context, contextFactory, splashForm);
            }

            // From here on, ReleaseUserLock clears the lock. The task below repeats the
            // announce-wait-clear sequence in the background with a larger seconds value, and Run
            // returns without waiting for it.
            ApplicationBootstrapState.SetLocked(true);
            KApp.Context.Users.RefreshUsers();
            var tasks = Task.Run(async () =>
            {
                KApp.Context.Events.RaiseEvent(new UpdateLockEventData(KApp.Context.Users.CurrentUser.Code));
                await Task.Delay(EventManager.CheckEventsInterval * 2);
                KApp.Context.Lock.ClearLocks(TimeSpan.FromMilliseconds(EventManager.CheckEventsInterval * 2).Seconds + 10);
            });
        }

        /// <summary>
        /// Clears the current user's lock only if login set the lock flag and a context exists.
        /// </summary>
        internal static void ReleaseUserLock()
        {
            if (ApplicationBootstrapState.IsLocked && KApp.Context != null)
            {
                KApp.Context.Lock.ClearLocks(KApp.Context.Users.CurrentUser.Code, 0);
            }
        }
    }

    internal static class SchemaUpdateStage
    {
        /// <summary>
        /// Shows the pending changes for confirmation, resolves an existing database lock with the
        /// user's consent, then applies the changes while holding the database lock. Cancelling
        /// either prompt, or a lock that survives one clearing round, leads to ExitFromApplication.
        /// </summary>
        internal static void Run(KAppContext context, Action<Form, Action, Action> contextFactory, Form splashForm)
        {
            Prisanix.Database.Configurator configurator = context.Configurator;
            using (DatabaseUpdateForm form = new DatabaseUpdateForm())
            {
                form.AppContext = context;
                form.Changes = configurator.GetChanges(context);
                if (form.ShowDialog() != DialogResult.OK)
                {
                    ApplicationBootstrap.ExitFromApplication();
                }
            }

            User currentUser = context.Users.CurrentUser;
            if (configurator.IsDatabaseLocked(currentUser.Code))
            {
                if (UiServices.Current.Dialogs.Show(
                    LocalHelper.GetLocalString("#Utils/DatabaseLockedTryToUnlock"),
                    LocalHelper.GetLocalString("#Error"),
                    UiDialogButtons.YesNo,
                    UiMessageIcon.Warning) != UiDialogResult.Yes)
                {
                    ApplicationBootstrap.ExitFromApplication();
                }

                context.Events.RaiseEvent(new UpdateLockEventData(currentUser.Code));
                System.Threading.Thread.Sleep(EventManager.CheckEventsInterval * 2);
                context.Lock.ClearLocks(
                    TimeSpan.FromMilliseconds(EventManager.CheckEventsInterval * 2).Seconds + 1);
                if (configurator.IsDatabaseLocked(currentUser.Code))
                {
                    UiServices.Current.Dialogs.ShowError(LocalHelper.GetLocalString("#Utils/DatabaseLocked"));
                    ApplicationBootstrap.ExitFromApplication();
                }
            }

            // ReleaseDatabase in finally frees the lock even when ApplyChanges throws; the
            // exception still propagates out of the login stage.
            try
            {
                configurator.LockDatabase(currentUser.Code);
                configurator.ApplyChanges(context);
            }
            finally
            {
                configurator.ReleaseDatabase(currentUser.Code);
            }

            UiServices.Current.Dialogs.Alert(LocalHelper.GetLocalString("#DatabaseUpdate/Complete"));
            if (contextFactory != null)
            {
                // The factory is called again with the splash form and null callbacks, so it must
                // accept null for both.
                contextFactory(splashForm, null, null);
            }
        }
    }

    internal static class ShellBootstrapStage
    {
        internal static void Run(Action beforeCreateMainForm, SplashForm splashForm)
        {
            // The caller's hook runs before the main form is built from the splash form.
            beforeCreateMainForm?.Invoke();
            ControlsHelper.CreateMainForm(splashForm);
        }
    }
}
