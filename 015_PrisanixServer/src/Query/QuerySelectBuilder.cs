/*
 * Writes the column list of a SELECT into ProcessedCriteria.Sql. For every column it emits, it
 * records a Field in ProcessedCriteria.Fields in the same order. The union step relies on that
 * order when it reads Fields by select index. Each select kind has its own appender, which
 * normalizes the source name through the resolver, gets a column alias and writes the expression.
 * All appenders share one separator, so commas fall only between columns. The builder also sets
 * the current field: a copy of the object's code field when that field is selected plainly, or a
 * "curr" column when no select produced a field.
 */
using System;
using System.Linq;
using System.Text;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;

namespace Prisanix.Server.Query;

internal sealed class QuerySelectBuilder
{
    private readonly KAppContext _context;
    private readonly QueryFieldResolver _resolver;

    public QuerySelectBuilder(KAppContext context, QueryFieldResolver resolver)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public void Build(QueryManager.ProcessedCriteria result)
    {
        IQuerySqlDialect dialect = QuerySqlDialect.For(_context.Data);
        BaseMetadata? metadata = _context.Metadata.All.FirstOrDefault(m => m.ObjectName == result.Criteria.ObjectName);
        Field? codeField = _resolver.ResolveCodeField(metadata);
        StringBuilder sql = new(result.Sql);
        // Starts empty so the first column gets no comma. Each appender sets it to ", " after
        // writing.
        string separator = string.Empty;

        foreach (QueryCriteria.BaseField select in result.Criteria.Selects)
        {
            switch (select)
            {
                case QueryCriteria.SimpleField simpleField:
                    AppendSimple(result, sql, ref separator, simpleField, codeField);
                    break;
                case QueryCriteria.MinField minField:
                    AppendAggregate(result, sql, ref separator, "MIN", minField.FieldName, minField.AlternativeName);
                    break;
                case QueryCriteria.MaxField maxField:
                    AppendAggregate(result, sql, ref separator, "MAX", maxField.FieldName, maxField.AlternativeName);
                    break;
                case QueryCriteria.SumField sumField:
                    AppendSum(result, sql, ref separator, sumField);
                    break;
                case QueryCriteria.SumStubField sumStubField:
                    AppendSumStub(result, sql, ref separator, sumStubField);
                    break;
                case QueryCriteria.StubField stubField:
                    AppendStub(result, sql, ref separator, stubField, dialect);
                    break;
            }
        }

        // When the list consists only of sums and sum stubs, a constant NULL column named
        // groupByStub is added. The union step adds the same column to its outer select and may
        // group by it.
        if (result.Criteria.Selects.Any() && result.Criteria.Selects.All(s => s is QueryCriteria.SumField or QueryCriteria.SumStubField))
        {
            sql.Append(separator).Append(" NULL as groupByStub");
        }

        // No recognised select produced a field, so the object's code field is selected from "mo"
        // as "curr". Without a code field, the query cannot be built.
        if (result.Fields.Count == 0)
        {
            if (codeField is null)
            {
                throw new PrisanixException("Not enough select parameters");
            }

            sql.Append("mo").Append('.').Append(codeField.DbFieldName).Append(" as ").Append("curr");
            // CommonDocumentMetadata is tested first and gets a DocumentField with an empty object
            // name. Document metadata gets one carrying its ObjectName, and anything else gets a
            // DictionaryField.
            if (metadata is CommonDocumentMetadata)
            {
                result.CurrentField = new DocumentField("curr", "curr", string.Empty, string.Empty, _context.Name, false);
            }
            else if (metadata is DocumentMetadata)
            {
                result.CurrentField = new DocumentField("curr", "curr", string.Empty, metadata.ObjectName, _context.Name, false);
            }
            else
            {
                result.CurrentField = new DictionaryField("curr", "curr", string.Empty, metadata.ObjectName, _context.Name, false);
            }
        }

        result.Sql = sql.ToString();
    }

    private void AppendSimple(QueryManager.ProcessedCriteria result, StringBuilder sql, ref string separator, QueryCriteria.SimpleField simpleField, Field? codeField)
    {
        string normalizedFieldName = _resolver.NormalizeField(result, simpleField.FieldName);
        string fieldAlias = _resolver.GenerateFieldAlias(result, simpleField.AlternativeName);
        sql.Append(separator).Append(' ').Append(normalizedFieldName).Append(" as ").Append(fieldAlias);
        AddField(result, simpleField.FieldName, fieldAlias, simpleField.AlternativeName, codeField);
        separator = ", ";
    }

    /// <summary>
    /// Serves MIN and MAX, writing e.g. " MIN(&lt;normalized&gt;) as &lt;alias&gt;". It passes no
    /// code field, so an aggregate never becomes the current field.
    /// </summary>
    private void AppendAggregate(QueryManager.ProcessedCriteria result, StringBuilder sql, ref string separator, string aggregate, string sourceField, string? alternativeName)
    {
        string normalizedFieldName = _resolver.NormalizeField(result, sourceField);
        string fieldAlias = _resolver.GenerateFieldAlias(result, alternativeName);
        sql.Append(separator).Append(' ').Append(aggregate).Append('(').Append(normalizedFieldName).Append(") as ").Append(fieldAlias);
        AddField(result, sourceField, fieldAlias, alternativeName, null);
        separator = ", ";
    }

    private void AppendSum(QueryManager.ProcessedCriteria result, StringBuilder sql, ref string separator, QueryCriteria.SumField sumField)
    {
        string normalizedFieldName = _resolver.NormalizeField(result, sumField.FieldName);
        string fieldAlias = _resolver.GenerateFieldAlias(result, sumField.AlternativeName);
        // Negative writes -SUM(x), and any other type is a plain SUM. WhenNegative sums only
        // values below zero and WhenPositive values of zero and above, counting the rest as 0. For
        // values 5, -3, 0: Negative gives -2, WhenNegative -3 and WhenPositive 5.
        switch (sumField.SumType)
        {
            case QueryCriteria.SumField.Type.Negative:
                sql.Append(separator).Append(" -SUM(").Append(normalizedFieldName).Append(") as ").Append(fieldAlias);
                break;
            case QueryCriteria.SumField.Type.WhenNegative:
                sql.Append(separator).Append(" SUM(CASE WHEN ").Append(normalizedFieldName).Append(" < 0 THEN ").Append(normalizedFieldName).Append(" ELSE 0 END) as ").Append(fieldAlias);
                break;
            case QueryCriteria.SumField.Type.WhenPositive:
                sql.Append(separator).Append(" SUM(CASE WHEN ").Append(normalizedFieldName).Append(" >= 0 THEN ").Append(normalizedFieldName).Append(" ELSE 0 END) as ").Append(fieldAlias);
                break;
            default:
                sql.Append(separator).Append(" SUM(").Append(normalizedFieldName).Append(") as ").Append(fieldAlias);
                break;
        }

        AddField(result, sumField.FieldName, fieldAlias, sumField.AlternativeName, null);
        separator = ", ";
    }

    private void AppendSumStub(QueryManager.ProcessedCriteria result, StringBuilder sql, ref string separator, QueryCriteria.SumStubField sumStubField)
    {
        string fieldAlias = _resolver.GenerateFieldAlias(result, sumStubField.AlternativeName);
        // A sum stub is the literal 0 with an ObjectField not tied to metadata. Its display name
        // falls back to the alias.
        sql.Append(separator).Append(" 0 as ").Append(fieldAlias);
        result.Fields.Add(new ObjectField(fieldAlias, sumStubField.AlternativeName ?? fieldAlias));
        separator = ", ";
    }

    private void AppendStub(QueryManager.ProcessedCriteria result, StringBuilder sql, ref string separator, QueryCriteria.StubField stubField, IQuerySqlDialect dialect)
    {
        string fieldAlias = _resolver.GenerateFieldAlias(result, stubField.AlternativeName);
        // A typed NULL is used only when the stub carries a field and the dialect asks for typed
        // stubs.
        string nullExpression = stubField.Field is not null && dialect.UseTypedNullStubs
            ? dialect.NullStubExpression(stubField.Field.TypeId)
            : "NULL";

        sql.Append(separator).Append(' ').Append(nullExpression).Append(" as ").Append(fieldAlias);
        result.Fields.Add(new ObjectField(fieldAlias, stubField.AlternativeName ?? fieldAlias));
        separator = ", ";
    }

    private void AddField(QueryManager.ProcessedCriteria result, string fieldName, string fieldAlias, string? alternativeName, Field? codeField)
    {
        // Brackets are stripped and the name is split on dots. One part is looked up on the main
        // object; two parts are read as object-or-alias then field, so "[mo].[Name]" becomes
        // FindField(result, "Name", "mo"). Three or more parts, or an unknown name, throw.
        string[] fieldParts = fieldName.Replace("[", string.Empty).Replace("]", string.Empty).Split(['.'], StringSplitOptions.RemoveEmptyEntries);
        Field? field = null;
        string? alternative = null;
        if (fieldParts.Length == 1)
        {
            alternative = fieldParts[0];
            field = _resolver.FindField(result, alternative, result.Criteria.ObjectName);
        }
        else if (fieldParts.Length == 2)
        {
            alternative = fieldParts[1];
            field = _resolver.FindField(result, fieldParts[1], fieldParts[0]);
        }

        if (field is null)
        {
            throw new PrisanixException($"Unknown field: {fieldName}");
        }

        // The copy carries the column alias and prefers the select's AlternativeName over the last
        // name part as display name.
        Field copy = field.Copy(fieldAlias, alternativeName ?? alternative);
        // Only AppendSimple passes a code field, so only a plain select of the code field sets
        // CurrentField.
        if (field == codeField)
        {
            result.CurrentField = copy;
        }

        result.Fields.Add(copy);
    }
}
