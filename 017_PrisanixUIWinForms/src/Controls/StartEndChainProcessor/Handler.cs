/*
 * A chain of handlers run when a form opens or closes, with isStart telling which. Each handler
 * calls TryDoSuccessor when it is done, which lets asynchronous handlers hold back later steps
 * until their work finishes. HandlersPlayer links the array in order and starts the first handler.
 */
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.StartEndChainProcessor
{
    public abstract class Handler
    {
        private Handler _successor;

        public abstract void HandleRequest(Form form, bool isStart);

        public void SetSuccessor(Handler successor)
        {
            _successor = successor;
        }

        /// <summary>
        /// The last handler has no successor, so the chain ends there quietly.
        /// </summary>
        protected void TryDoSuccessor(Form form, bool isStart)
        {
            if(_successor!=null)
                _successor.HandleRequest(form, isStart);
        }

    }

    /// <summary>
    /// Класс формирует цепочку обработчиков события и запускает обработку
    /// </summary>
    public class HandlersPlayer
    {
        private Handler[] _handlers;

        public HandlersPlayer(Handler[] handlers)
        {
            _handlers = handlers;
        }

        public void Play(Form form, bool isStart)
        {
            // Each handler is linked to the next one; the last keeps whatever successor it already
            // had, which is null unless set elsewhere.
            for (int i = 0; i < _handlers.Length-1; i++)
            {
                _handlers[i].SetSuccessor(_handlers[i + 1]);
            }
            // The array must hold at least one handler, since index 0 is read directly.
            _handlers[0].HandleRequest(form, isStart);
        }

    }

}
