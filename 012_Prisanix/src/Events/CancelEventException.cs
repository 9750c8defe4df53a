/*
 * Serializable exception derived from PrisanixException whose only constructor passes a message to
 * its base.
 */
namespace Prisanix.Events
{
    #region Using Directives

    using Prisanix.Core;
    
    #endregion

    [System.Serializable]
    public class CancelEventException : PrisanixException
    {
        public CancelEventException(string message)
            : base(message)
        {
        }
    }
}
