/*
 * Runs a piece of work or a service call on a thread-pool task while the form stays responsive,
 * and puts a progress indicator over the form only if the work is still running after one second.
 * Invoke and InvokeServiceMethod both set _isInRequest, start the delayed indicator check, and
 * then start the work task. Continuations scheduled on the caller's synchronization context hide
 * the indicator and run the callback on the UI thread, so both methods must be called from the UI
 * thread. Errors from the work go to the form's console through the main form and also to the
 * application log.
 */
using Prisanix.Services;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Forms;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder
{
    internal class AsyncFormRequest
    {
        /// <summary>
        /// Written on a pool thread when the work ends and read by the delayed UI-thread check,
        /// hence volatile; if the one-second check finds it false, no indicator is shown at all.
        /// </summary>
        private volatile bool _isInRequest;

        /// <summary>
        /// Set on the UI thread when this request has shown the indicator, so it is hidden only then.
        /// </summary>
        private bool _indicatorShown;

        public KAppContext AppContext { get; private set; }

        public Form Form { get; }

        public AsyncFormRequest(KAppContext appContext, Form form)
        {
            AppContext = appContext;
            Form = form;
        }

        /// <summary>
        /// Cancels close attempts, disables the first child control and adds a Progress control
        /// sized from the form, e.g. a 900x600 form gives width 300, left 300, top 200; it also
        /// raises the shared IndicatorsCount.
        /// </summary>
        public static void ShowIndicator(Form form, Guid? messageId = null)
        {
            if (form == null) return;

            // While the indicator is up every close attempt is cancelled; HideIndicator removes
            // this handler again.
            form.FormClosing += CancelFormClosing;

            if (form.Controls.Count > 0) form.Controls[0].Enabled = false;

            var indicator = new Progress();
            form.Controls.Add(indicator);
            if (messageId.HasValue)
            {
                indicator.MessageId = messageId.Value;
            }

            indicator.Width = form.Width / 3;
            indicator.Left = form.Width / 3;
            indicator.Top = form.Height / 3;
            // Left and right anchoring makes the indicator stretch with the form's width after
            // resizing.
            indicator.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            indicator.BringToFront();
            BaseControlAdapter.IndicatorsCount++;

            // Pumps pending messages so the indicator paints before this method returns.
            Application.DoEvents();
        }

        /// <summary>
        /// Reverses ShowIndicator by unhooking the close cancelling, removing and disposing the
        /// first Progress control found and re-enabling the first child control.
        /// </summary>
        public static void HideIndicator(Form form)
        {
            
            if (form == null) return;

            form.FormClosing -= CancelFormClosing;
            if (!form.IsDisposed)
            {
                Control indicator = null;
                foreach (Control c in form.Controls)
                {
                    if (c is Progress)
                    {
                        indicator = c;
                        break;
                    }
                }
                if (indicator != null)
                {
                    form.Controls.Remove(indicator);
                    indicator.Dispose();
                }

                if (form.Controls.Count > 0) form.Controls[0].Enabled = true;
            }
            
            // Decremented outside the IsDisposed check, so a form disposed in the meantime still
            // balances the increment made by ShowIndicator.
            BaseControlAdapter.IndicatorsCount--;


            Application.DoEvents();
        }

        private static void CancelFormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = true;
        }

        /// <summary>
        /// The callback runs on the UI thread after the indicator is cleaned up, and it runs even
        /// when action threw, because the exception is caught and logged inside the task.
        /// </summary>
        public void Invoke(System.Action action, System.Action callBack)
        {
            _isInRequest = true;
            StartIndicatorTask(null);
            Task.Factory.StartNew(() =>
            {
                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    WriteError(ex);
                }

                // Cleared after the try/catch so a failing action also ends the request.
                _isInRequest = false;
            }).ContinueWith(task =>
            {

                try
                {
                    // HideIndicator runs only when this request showed the indicator, keeping
                    // IndicatorsCount balanced.
                    if (_indicatorShown && ControlsHelper.MainForm?.IsDisposed == false) HideIndicator(Form);
                    // Reset so the same instance can serve another request.
                    _indicatorShown = false;
                }
                catch (Exception ex)
                {
                    WriteError(ex);
                }

                callBack?.Invoke();

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        /// <summary>
        /// Waits 1000 ms, then shows the indicator on the UI thread only if the request is still
        /// running and the main form is alive; the context's Id, if any, becomes the indicator's
        /// message id.
        /// </summary>
        private void StartIndicatorTask(MethodContext context)
        {
            Task.Delay(1000).ContinueWith(task =>
            {
                try
                {
                    if (ControlsHelper.MainForm?.IsDisposed == false && _isInRequest)
                    {
                        ShowIndicator(Form, context?.Id);
                        // Recorded so the completion continuation hides only an indicator this
                        // request actually showed.
                        _indicatorShown = true;
                    }
                }
                catch (Exception ex)
                {
                    WriteError(ex);
                }

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        /// <summary>
        /// Calls service.Invoke(context) on a pool task; callBack receives requestId and the
        /// returned context only when a non-null result came back, so a thrown exception or a null
        /// result means no callback.
        /// </summary>
        public void InvokeServiceMethod(BaseService service, MethodContext context, string requestId, Action<string, MethodContext> callBack)
        {
            _isInRequest = true;
            StartIndicatorTask(context);
            MethodContext resultContext = null;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    resultContext = service.Invoke(context);
                }
                catch (TargetInvocationException tex)
                {
                    // TargetInvocationException wraps an exception thrown by a method called
                    // through reflection, so the inner exception is logged.
                    WriteError(tex.InnerException);
                }
                catch (Exception ex)
                {
                    WriteError(ex);
                }

                _isInRequest = false;
            }).ContinueWith(task =>
            {
                try
                {
                    if (_indicatorShown && !ControlsHelper.MainForm.IsDisposed) HideIndicator(Form);
                    _indicatorShown = false;
                }
                catch (Exception ex)
                {
                    WriteError(ex);
                }
                if (resultContext != null)
                {
                    callBack?.Invoke(requestId, resultContext);
                }

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// BeginInvoke posts the console message to the main form's UI thread, so this can be
        /// called from the pool thread. The inner exception's message and details are used when one
        /// exists. The log write at the end happens even when the main form is gone.
        /// </summary>
        private void WriteError(Exception ex)
        {
            var form = Form as BaseForm;
            if (ControlsHelper.MainForm?.IsDisposed == false)
            {
                ControlsHelper.MainForm?.BeginInvoke(new System.Action(() =>
                                                     {
                                                         ApplicationBootstrap.WriteToConsole(form, new ConsoleMessage
                                                                                                   {
                                                                                                       Details = ex.InnerException?.ToString() ?? ex.ToString(),
                                                                                                       MessageDateTime = DateTime.Now,
                                                                                                       Message = ex.InnerException?.Message ?? ex.Message,
                                                                                                       Type = MessageType.Error
                                                                                                   });
                                                         // Clears the form's busy flag only when the form is
                                                         // a BaseForm that is still undisposed.
                                                         if (!Form.IsDisposed && form != null) form.IsInRequest = false;
                                                     }));

            }

            KApp.Context.Log.WriteError(ex);

        }

    }
}
