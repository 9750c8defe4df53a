/*
 * A base exception type with two subclasses; the cancellation one carries a Details string.
 */
using System;

namespace Prisanix.Core;

[Serializable]
public class PrisanixException : ApplicationException
{
    public PrisanixException(string message)
        : base(message)
    {
    }

    public PrisanixException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

[Serializable]
public class PrisanixCancelException : PrisanixException
{
    public string Details { get; set; }

    public PrisanixCancelException(string message, string details)
        : base(message)
    {
        Details = details;
    }

    public override string ToString()
    {
        // Returns only the message and details on two lines, without the exception type or stack
        // trace that the default ToString includes.
        return Message + Environment.NewLine + Details;
    }
}

[Serializable]
public class PrisanixModulesException : PrisanixException
{
    public PrisanixModulesException(string message)
        : base(message)
    { }

    public PrisanixModulesException(string message, Exception innerException)
        : base(message, innerException)
    { }
}
