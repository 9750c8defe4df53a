/*
 * Picks how NULL stub columns are written. PostgreSQL gets NULLs cast to a type chosen from the
 * field's type id; every other accessor gets plain NULL.
 */
using Prisanix.Database;
using Prisanix.Metadata.Fields;

namespace Prisanix.Server.Query;

internal static class QuerySqlDialect
{
    public static IQuerySqlDialect For(DatabaseAccessor? data)
    {
        // The name must match exactly and case-sensitively. A null accessor or any other name gets
        // the default dialect.
        return data is not null && string.Equals(data.Name, "PostgreSQL", System.StringComparison.Ordinal)
            ? PostgresQuerySqlDialect.Instance
            : DefaultQuerySqlDialect.Instance;
    }
}

internal sealed class DefaultQuerySqlDialect : IQuerySqlDialect
{
    public static readonly DefaultQuerySqlDialect Instance = new();

    public bool UseTypedNullStubs => false;

    public string NullStubExpression(FieldTypeId? typeId)
    {
        return "NULL";
    }
}

internal sealed class PostgresQuerySqlDialect : IQuerySqlDialect
{
    public static readonly PostgresQuerySqlDialect Instance = new();

    public bool UseTypedNullStubs => true;

    public string NullStubExpression(FieldTypeId? typeId)
    {
        if (typeId is null)
        {
            return "NULL";
        }

        // Null or unmapped type ids fall back to plain NULL. Several ids share one cast, e.g.
        // Int16 and Byte both cast to smallint.
        return typeId.Value switch
        {
            FieldTypeId.Double => "CAST(NULL as decimal)",
            FieldTypeId.Int32 or FieldTypeId.Time or FieldTypeId.DateTimeOffset => "CAST(NULL as integer)",
            FieldTypeId.Int64 => "CAST(NULL as bigint)",
            FieldTypeId.Boolean => "CAST(NULL as boolean)",
            FieldTypeId.Int16 or FieldTypeId.Byte => "CAST(NULL as smallint)",
            FieldTypeId.DateTime => "CAST(NULL as timestamp)",
            FieldTypeId.Guid or FieldTypeId.Attachment or FieldTypeId.Latest => "CAST(NULL as uuid)",
            _ => "NULL",
        };
    }
}
