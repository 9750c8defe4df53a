using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// One program at a time: the program's settings folder and the device stand-ins' files are the
// process's, and two programs on one display would share them.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Prisanix.Desktop.Tests
{
    /// <summary>
    /// Runs the desktop program (Program.Main) on its own UI thread and acts on its windows from
    /// the test thread, the way a user would: it waits for a window, sets fields and presses
    /// buttons. Message boxes are found among the open forms and answered by their buttons.
    /// </summary>
    internal sealed partial class DesktopDriver
    {
        private Thread _thread;
        public Exception Failure { get; private set; }

        public readonly List<string> Messages = new List<string>();

        public void Start()
        {
            // The configuration list and the user's settings go to a folder of this run.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prisanix-desk-home-" + Guid.NewGuid().ToString("N")));
            // Error and start statistics go to this machine (nothing listens there, unless a test
            // serves the web service's stand-in), not to the update service.
            if (Environment.GetEnvironmentVariable("PRISANIX_WEBAPI_URL") == null)
                Environment.SetEnvironmentVariable("PRISANIX_WEBAPI_URL", "http://localhost:9/");
            // The key that encrypts passwords in the configuration list is a setting of the
            // machine; the test run gets one of its own when none is set.
            if (Environment.GetEnvironmentVariable("PRISANIX_CONFIG_KEY") == null)
            {
                var aes = System.Security.Cryptography.Aes.Create();
                aes.KeySize = 256;
                Environment.SetEnvironmentVariable("PRISANIX_CONFIG_KEY", Convert.ToBase64String(aes.Key));
                Environment.SetEnvironmentVariable("PRISANIX_CONFIG_IV", Convert.ToBase64String(aes.IV));
            }

            _thread = new Thread(() =>
            {
                try
                {
                    Prisanix.Start.Program.Main();
                }
                catch (Exception e)
                {
                    Failure = e;
                }
            }) { IsBackground = true };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        public bool WaitForExit(int timeoutMs = 60000) => _thread.Join(timeoutMs);

        /// <summary>
        /// Closes the main window and waits until it is gone and the program has run its end (the
        /// end chain runs before the window closes). The program's thread is given time to end but
        /// is not required to.
        /// </summary>
        public void CloseMainWindow(Form mainForm)
        {
            Post(mainForm, () => mainForm.Close());
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!mainForm.IsDisposed)
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("the main window did not close; " + Describe());
                Thread.Sleep(100);
            }
            WaitForExit(20000);
            if (Failure != null)
                throw new InvalidOperationException("The program failed", Failure);
        }

        private static Form[] OpenForms()
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // Screens shown inside the main window are kept by the windows manager.
                    Form[] forms = Application.OpenForms.Cast<Form>().ToArray();
                    var main = forms.OfType<Prisanix.UI.WinForms.Controls.Forms.MainForm>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed);
                    if (main == null)
                        return forms;
                    var inside = (Form[])main.Invoke(new Func<Form[]>(() => Prisanix.UI.WinForms.Controls.CommonWindowsManager.Instance.GetWindows().Reverse().ToArray()));
                    return forms.Concat(inside).Distinct().ToArray();
                }
                catch (InvalidOperationException)
                {
                    Thread.Sleep(20);
                }
            }
            return new Form[0];
        }

        /// <summary>The open windows and the messages seen, for a failure's text.</summary>
        public string Describe() => "messages: " + string.Join(" | ", Messages) + "; open: " +
                                    string.Join(", ", OpenForms().Select(f => f.GetType().Name + " '" + f.Text + "'"));

        private static bool IsMessageBox(Form form) => form.GetType().Name == "MessageBoxForm";

        /// <summary>Waits until a visible window of type T (not a message box) is open.</summary>
        public T WaitForm<T>(int timeoutMs = 90000) where T : Form => (T)WaitForm(typeof(T).Name, timeoutMs);

        /// <summary>Waits until a visible window whose class has the given name is open.</summary>
        public Form WaitForm(string typeName, int timeoutMs = 90000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                if (Failure != null)
                    throw new InvalidOperationException("The program failed", Failure);
                var form = OpenForms().FirstOrDefault(f => f.GetType().Name == typeName && f.IsHandleCreated && f.Visible);
                if (form != null)
                {
                    Thread.Sleep(300);
                    return form;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(typeName + " did not open; messages: " + string.Join(" | ", Messages) + "; open: " +
                                       string.Join(", ", OpenForms().Select(f => f.GetType().Name + " '" + f.Text + "'")));
        }

        /// <summary>Waits for a message box and returns its text.</summary>
        public Form WaitMessageBox(int timeoutMs = 90000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                var box = OpenForms().FirstOrDefault(f => IsMessageBox(f) && f.IsHandleCreated && f.Visible);
                if (box != null)
                {
                    Thread.Sleep(300);
                    Messages.Add(MessageText(box));
                    return box;
                }
                if (Failure != null)
                    throw new InvalidOperationException("The program failed", Failure);
                Thread.Sleep(100);
            }
            throw new TimeoutException("No message box; messages: " + string.Join(" | ", Messages) + "; open: " + string.Join(", ", OpenForms().Select(f => f.GetType().Name)));
        }

        public static string MessageText(Form box)
        {
            var field = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return field?.GetValue(box) as string ?? box.Text;
        }

        /// <summary>Presses the message box button with the given result (OK, Yes, No...).</summary>
        public void Answer(Form box, DialogResult result)
        {
            box.BeginInvoke(new Action(() =>
            {
                var button = AllControls(box).OfType<Button>().FirstOrDefault(b => b.DialogResult == result);
                if (button != null)
                    button.PerformClick();
                else
                {
                    box.DialogResult = result;
                    box.Close();
                }
            }));
            Thread.Sleep(300);
        }

        /// <summary>Runs an action on the window's thread without waiting (it may open a dialog).</summary>
        public void Post(Control control, Action action)
        {
            control.BeginInvoke(new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Messages.Add("posted action failed: " + e);
                }
            }));
            Thread.Sleep(300);
        }

        /// <summary>
        /// Presses a button once its command is enabled: the command manager enables buttons when
        /// the window's thread is idle, and a disabled button ignores PerformClick.
        /// </summary>
        public void Press(Control owner, Button button) => Press(owner, button.Name, () => button.Enabled, button.PerformClick);

        public void Press(Control owner, ToolStripItem item) => Press(owner, item.Name, () => item.Enabled, item.PerformClick);

        private void Press(Control owner, string name, Func<bool> enabled, Action click)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!Read(owner, () => enabled() && owner.Controls[0].Enabled))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException(name + " stayed disabled; messages: " + string.Join(" | ", Messages));
                Thread.Sleep(100);
            }
            Post(owner, click);
        }

        /// <summary>
        /// Waits until the main window's start chain (run from OnShown, which pumps messages) has
        /// ended: a window closed from inside that chain leaves Mono's message loop running.
        /// </summary>
        public void WaitStarted(Form mainForm)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            // Mono's Form notes in shown_raised that the Shown event has been raised.
            FieldInfo shown = typeof(Form).GetField("shown_raised", BindingFlags.Instance | BindingFlags.NonPublic);
            while (Read(mainForm, () => shown != null && !(bool)shown.GetValue(mainForm) ||
                                        new System.Diagnostics.StackTrace().GetFrames().Any(f => f.GetMethod()?.Name == "OnShown")))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("the start chain did not end; " + Describe());
                Thread.Sleep(200);
            }
        }

        /// <summary>Runs a function on the window's thread and returns its result.</summary>
        public TResult Read<TResult>(Control control, Func<TResult> func)
        {
            if (control.IsDisposed)
                throw new ObjectDisposedException(control.GetType().Name);
            IAsyncResult result = control.BeginInvoke(func);
            if (!result.AsyncWaitHandle.WaitOne(30000))
                throw new TimeoutException(control.GetType().Name + " did not answer");
            return (TResult)control.EndInvoke(result);
        }

        public static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (var child in AllControls(control))
                    yield return child;
            }
        }

        /// <summary>Calls a method of the owner (any visibility) by name.</summary>
        public static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(owner, args);
        }

        public static object Property(object owner, string name) => owner.GetType().GetProperty(name).GetValue(owner);

        public static void SetProperty(object owner, string name, object value) => owner.GetType().GetProperty(name).SetValue(owner, value);

        public static T Field<T>(object owner, string name)
        {
            Type type = owner.GetType();
            FieldInfo field = null;
            for (; field == null && type != null; type = type.BaseType)
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return (T)field.GetValue(owner);
        }
    }
}
