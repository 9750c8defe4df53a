/*
 * Declares the typed-null-stub flag and the null-stub expression for a field type.
 */
using Prisanix.Metadata.Fields;

namespace Prisanix.Server.Query
{
    internal interface IQuerySqlDialect
    {
        bool UseTypedNullStubs { get; }
        string NullStubExpression(FieldTypeId? typeId);
    }
}
