/*
 * A user control shows status text and a progress bar for one operation. It gets updates either
 * from direct SetStatus calls or from application message events whose MessageId matches its own.
 * Every SetStatus overload ends in the MessageEventData version, which applies the change on the
 * Avalonia UI thread. The control subscribes to events while it is in the visual tree or between
 * BeginListen and EndListen, but only if MessageId is not empty.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Prisanix;
using Prisanix.Events;
using Prisanix.UI.Avalonia.Localization;
using System;
using System.Collections.Generic;

namespace Prisanix.UI.Avalonia.Controls
{
    /// <summary>
    /// Container overlay for async progress; updates status from message events that include MessageId.
    /// </summary>
    public partial class AsyncProgressOverlay : UserControl, IEventSubscriber
    {
        /// <summary>
        /// Set only after AddSubscriber succeeds, so the control registers at most once and removes
        /// itself only when registered.
        /// </summary>
        private bool _subscribed;

        public AsyncProgressOverlay()
        {
            InitializeComponent();
            AttachedToVisualTree += (_, __) => EnsureSubscribed();
            DetachedFromVisualTree += (_, __) => Unsubscribe();
        }

        public Guid MessageId { get; set; }

        public IEnumerable<string> Events
        {
            get
            {
                return new[] { "EventMessage" };
            }
        }

        public void ResetToDefault()
        {
            SetStatus(L.Get("#Utils/Progress/Text"), 0, 0);
        }

        public void SetStatus(string text)
        {
            SetStatus(text, 0, 0);
        }

        public void SetStatus(string text, int current, int total)
        {
            // Direct updates carry empty ids and go straight to SetStatus, so they skip the
            // MessageId filter in EventReceived.
            SetStatus(new MessageEventData(Guid.Empty, Guid.Empty, text ?? string.Empty, current, total));
        }

        public void SetStatus(MessageEventData message)
        {
            if (message == null)
            {
                return;
            }

            // On the UI thread the update runs at once; otherwise Post queues Apply, which
            // captures message.
            if (Dispatcher.UIThread.CheckAccess())
            {
                Apply();
                return;
            }

            Dispatcher.UIThread.Post(Apply);

            void Apply()
            {
                if (StatusTextBlock != null)
                {
                    StatusTextBlock.Text = message.Text ?? string.Empty;
                }

                if (ProgressBar == null)
                {
                    return;
                }

                // A total of zero or less switches to indeterminate mode and leaves Maximum and
                // Value as they were.
                if (message.ProgressTotal <= 0)
                {
                    ProgressBar.IsIndeterminate = true;
                    return;
                }

                ProgressBar.IsIndeterminate = false;
                ProgressBar.Maximum = Math.Max(1, message.ProgressTotal);
                // The value is clamped to the range 0 to total, so current 12 with total 10 shows
                // 10, and current -3 shows 0.
                ProgressBar.Value = Math.Max(0, Math.Min(message.ProgressCurrent, message.ProgressTotal));
            }
        }

        public void EventReceived(EventData data)
        {
            if (!(data is MessageEventData messageEvent))
            {
                return;
            }

            if (messageEvent.MessageId != MessageId)
            {
                return;
            }

            SetStatus(messageEvent);
        }

        private void EnsureSubscribed()
        {
            if (_subscribed)
            {
                return;
            }

            // If the control is attached before MessageId is set, it does not subscribe;
            // BeginListen must be called later.
            if (MessageId == Guid.Empty)
            {
                return;
            }

            var events = Prisanix.KApp.Context?.Events;
            if (events == null)
            {
                return;
            }

            events.AddSubscriber(this);
            _subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!_subscribed)
            {
                return;
            }

            var events = Prisanix.KApp.Context?.Events;
            events?.RemoveSubscriber(this);
            // The flag is cleared even when no context is available.
            _subscribed = false;
        }

        public void BeginListen()
        {
            Unsubscribe();
            EnsureSubscribed();
        }

        public void EndListen()
        {
            Unsubscribe();
        }
    }
}
