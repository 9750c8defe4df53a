/*
 * Supplies query result types by having the server context's code generator build a type from the
 * requested type together with QueryResult. A null requested type throws before the generator is
 * called.
 */
using System;
using Prisanix.Query;

namespace Prisanix.Server.Query {
    internal sealed class ServerQueryResultTypeGenerator : IQueryResultTypeGenerator {
        private readonly KServerContext _context;

        public ServerQueryResultTypeGenerator(KServerContext context) {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public Type Generate(Type requestedResultType) {
            if (requestedResultType == null)
                throw new ArgumentNullException(nameof(requestedResultType));

            return _context.CodeGenerator.GenerateType(requestedResultType, typeof(QueryResult));
        }
    }
}
