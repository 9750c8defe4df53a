/*
 * Declares one operation mapping a requested result type to another type.
 */
using System;

namespace Prisanix.Server.Query
{
    internal interface IQueryResultTypeGenerator
    {
        Type Generate(Type requestedResultType);
    }
}
