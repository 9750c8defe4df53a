/*
 * Results returned from raising events, which a handler can mark as cancelled with a reason, plus
 * a message type that carries an event together with its identifiers.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;
using Console = Prisanix.UI.Console;

namespace Prisanix.Events
{
    [Serializable]
    public class EventResult
    {
        /// <summary>
        /// Every result starts uncancelled with its own Prisanix.UI.Console, which the alias above
        /// selects in place of System.Console.
        /// </summary>
        public EventResult()
        {
            Console = new Console();
        }

        /// <summary>
        /// The setters are private, so this is the only way to set the cancel state, and nothing
        /// shown here clears it once it is set.
        /// </summary>
        public void Cancel(string reason, string reasonDetails)
        {
            Canceled = true;
            CancelReason = reason;
            CancelReasonDetails = reasonDetails;
        }

        public Console Console { get; private set; }
        public bool Canceled { get; private set; }
        public string CancelReason { get; private set; }
        public string CancelReasonDetails { get; private set; }
    }

    [Serializable]
    public class ObjectEventResult : EventResult
    {
        public BaseObject Object { get; set; }
    }

    [Serializable]
    public class NotifyMessage
    {
        public Guid Id { get; set; }
        public Guid ManagerId { get; set; }
        public Guid DatabaseCode { get; set; }
        public EventData Event { get; set; }
    }

    [Serializable]
    public class SequenceControlEventResult : ObjectEventResult
    {
        public Guid[] DocCodes { get; set; }
    }
}
