/*
 * Hosts the application's non-modal windows as borderless child forms stacked inside the shared
 * content panel, showing only the top one, and separately tracks modal forms in a static list.
 * Showing a form runs through ShowForm, which covers the panel with a back-stage panel, docks the
 * form, brings it to the top through SetTopForm and records it in the ordered window list.
 * SetTopForm stamps each activation with a tick count and remembers the focused control of the
 * form it hides. Closing a form drops it from the lists and falls back to the most recently
 * activated visible form. Switching and round-robin navigation both end in SetTopForm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls
{
    public class CommonWindowsManager
    {
        /// <summary>
        /// Shown windows in navigation order. ShowForm appends here or inserts after a parent, and
        /// OnFormClosed removes. Round-robin switching and GetWindows read it.
        /// </summary>
        private readonly List<Form> _forms = new List<Form>();
        /// <summary>
        /// Ticks of each form's last activation. SwitchToNextWindow picks the newest entry from
        /// here, and RemoveForm takes a form out of that choice.
        /// </summary>
        private readonly Dictionary<Form, long> _formsTimes = new Dictionary<Form, long>();
        /// <summary>
        /// Control that held focus in a form when another form replaced it. SetTopForm gives focus
        /// back to it when the form returns.
        /// </summary>
        private readonly Dictionary<Form, Control> _formsLastFocus = new Dictionary<Form, Control>();
        /// <summary>
        /// Fill panel that ShowForm brings to the front of the content panel. It is removed again
        /// 200 ms after the form's Load, or at once when showing fails.
        /// </summary>
        private readonly Panel _backStage = new Panel(){Dock = DockStyle.Fill};

        /// <summary>
        /// Modal forms in registration order. AddModal adds them and disposal removes them.
        /// </summary>
        static private readonly List<Form> ModalList;

        /// <summary>
        /// ModalList is created before Instance, so the static modal methods work no matter which
        /// member is touched first.
        /// </summary>
        static CommonWindowsManager()
        {
            ModalList = new List<Form>();
            Instance = new CommonWindowsManager();

        }

        private CommonWindowsManager()
        {

        }

        /// <summary>
        /// Registers a modal form. The Disposed handler removes it again, so a disposed form never
        /// stays in the list.
        /// </summary>
        public static void AddModal(Form form)
        {
            ModalList.Add(form);
            form.Disposed += (sender, args) => RemoveModal((Form)sender);
        }

        public static void RemoveModal(Form form)
        {
            ModalList.Remove(form);
        }

        /// <summary>
        /// Returns the most recently added form whose Modal is still true. Forms that were added
        /// but are not currently shown modally are skipped, and null is returned when there are
        /// none.
        /// </summary>
        public static Form GetTopModal()
        {
            return ModalList.LastOrDefault(f => f.Modal);
        }

        public static CommonWindowsManager Instance { get; private set; }

        /// <summary>
        /// Modal forms and null are ignored. In WinForms z-order, Controls[0] is the front-most
        /// child, so a form already at index 0 only gets its timestamp refreshed and the focus
        /// check.
        /// </summary>
        public void SetTopForm(Form form) {

            if (form != null && !form.Modal) {

                _formsTimes[form] = DateTime.Now.Ticks;

                if (ControlsHelper.ContentPanel.Controls.Count == 0 || ControlsHelper.ContentPanel.Controls[0] != (Control)form) {

                    var lastForm = ControlsHelper.ContentPanel.Controls.Count > 0 ? ControlsHelper.ContentPanel.Controls[0] as Form : null;
                    // The hidden form's focused control is saved before the switch, so a later
                    // SetTopForm on that form can restore it.
                    if (lastForm?.ActiveControl != null) _formsLastFocus[lastForm] = lastForm?.ActiveControl;

                    // The forms stay in the panel and only the top one is shown: under Mono a form added to
                    // the panel again gets new handles (its user controls run their Load once more) and
                    // setting TopLevel hides a shown form.
                    bool back = form.Parent == ControlsHelper.ContentPanel;
                    if (!back)
                    {
                        form.TopLevel = false;
                        ControlsHelper.ContentPanel.Controls.Add(form);
                    }
                    // The list is copied first because hiding changes the collection being
                    // iterated. Afterwards only the target form stays visible.
                    foreach (var other in ControlsHelper.ContentPanel.Controls.OfType<Form>().Where(f => f != form).ToList())
                        other.Visible = false;
                    form.BringToFront();
                    if (back) form.Visible = true;
                }


                // Сохраняем контрол с потерянным фокусом и вернуть фокус при повторной активации
                if (ControlsHelper.MainForm.ContainsFocus && !form.ContainsFocus && form.Visible) {
                    // Focus is moved only when the main window already has focus and the target
                    // does not. This avoids stealing focus from other top-level windows.
                    if (_formsLastFocus.TryGetValue(form, out Control value)) value.Focus();
                    else form.Focus();
                }

            }
        }


        /// <summary>
        /// Only takes the form out of the activation times, so SwitchToNextWindow no longer picks
        /// it. The navigation list _forms keeps it.
        /// </summary>
        public void RemoveForm(Form form)
        {
            if (form != null)
            {
                if (_formsTimes.ContainsKey(form))
                    _formsTimes.Remove(form);
            }
        }

        /// <summary>
        /// The DoEvents calls let the panel repaint after the switch, and again after the main form
        /// refreshes its window manager view.
        /// </summary>
        public void SetActiveForm(Form window)
        {
            SetTopForm(window);
            Application.DoEvents();

            (ControlsHelper.MainForm as MainForm)?.RefreshWindowManager();
            Application.DoEvents();


        }

        public Form GetActiveForm()
        {
            if (ControlsHelper.ContentPanel.Controls.Count <= 0) return null;
            return ControlsHelper.ContentPanel.Controls[0] as Form;
        }

        public IEnumerable<Form> GetWindows()
        {
            return _forms;
        }

        /// <summary>
        /// A null window does nothing. After showing, the first IActiveReceiver found inside the
        /// window is notified.
        /// </summary>
        public void SwitchToWindow(Form window)
        {
            if (window == null) return;
            SetTopForm(window);

            ControlsHelper.FindControl<IActiveReceiver>(window)?.Active();
        }

        /// <summary>
        /// Order is visible forms first, then newest activation. Example: after closing the top
        /// form, all others are hidden, so B with ticks 9 wins over C with ticks 7. With no forms
        /// left, the null result makes SwitchToWindow return.
        /// </summary>
        public void SwitchToNextWindow(Form skipForm)
        {
            RemoveForm(skipForm);
            Application.DoEvents();

            var window = _formsTimes.Keys
                .ToList().OrderBy(f => !f.Visible ? 1 : 0)
                .ThenByDescending(f => _formsTimes[f]).FirstOrDefault();

            SwitchToWindow(window);
        }

        /// <summary>
        /// Cycles through _forms with wrap-around. For [A,B,C], moving right from C goes to A, and
        /// moving left from A goes to C.
        /// </summary>
        public void SwitchToNextRoundWindow(Form thisForm, bool toLeft = false)
        {
            var windows = _forms.ToArray();
            if (windows.Any())
            {
                if (toLeft)
                {
                    if (windows.First() == thisForm)
                    {
                        SwitchToWindow(windows.Last());
                        return;
                    }

                    for (var i = windows.Length - 1; i >= 0; i--)
                        if (windows[i] == thisForm)
                        {
                            SwitchToWindow(windows[i-1]);
                            break;
                        }

                }
                else
                {
                    if (windows.Last() == thisForm)
                    {
                        SwitchToWindow(windows.First());
                        return;
                    }

                    for (var i = 0; i < windows.Length; i++)
                        if (windows[i] == thisForm)
                        {
                            SwitchToWindow(windows[i+1]);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// The size is set before Dock so the form lays out at panel size once. SetTopForm runs
        /// before Show so the form is already in the panel and on top when it appears.
        /// </summary>
        public void ShowForm(Form form, Form parentForm = null)
        {
            try
            {
                var panel = ControlsHelper.ContentPanel;
                if (_backStage.Parent != panel)
                {
                    panel.Controls.Add(_backStage);
                }
                _backStage.BringToFront();
                Application.DoEvents();



                form.SuspendLayout();
                form.Size = panel.ClientSize;
                form.ResumeLayout(false);
                form.Dock = DockStyle.Fill;
                form.AutoScroll = true;
                form.FormBorderStyle = FormBorderStyle.None;

                SetTopForm(form);
                
                form.FormClosed += OnFormClosed;
                form.Load += OnFormLoad;
               (form as BaseForm)?.LocalizeAndAdjust();
                form.Show();


            }
            catch (Exception)
            {
                // On failure the back stage is removed, another window is activated, the form is
                // disposed and the exception is rethrown. The form is never added to _forms in
                // this case.
                _backStage.Parent?.Controls.Remove(_backStage);
                SwitchToNextWindow(form);
                form.Dispose();
                throw;
            }
            

            if (parentForm != null)
            {
                // Inserts directly after the parent. With [A,P,B] and parent P, the result is
                // [A,P,new,B]. An unknown parent or none appends at the end.
                var index = _forms.IndexOf(parentForm);
                if (index >= 0)
                {
                    _forms.Insert(index + 1, form);
                    return;
                }
            }


            _forms.Add(form);
        }

        private void OnFormLoad(object sender, EventArgs e)
        {
            var form = sender as Form;
            // The 200 ms wait runs off the UI thread. The continuation uses the scheduler captured
            // on the UI thread during Load, so removing the back stage and unsubscribing happen
            // there.
            Task.Run(async () =>
            {
                await Task.Delay(200);
            }).ContinueWith(task =>
            {
                form.Load -= OnFormLoad;
                _backStage.Parent?.Controls.Remove(_backStage);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Runs once per closed form: it leaves the lists, the next window takes over, then it is
        /// disposed. Disposal also clears it from ModalList if it was registered.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            var form = sender as Form;
            _forms.Remove(form);
            _formsLastFocus.Remove(form);
            SwitchToNextWindow(form);
            form.Dispose();
        }
    }
}
