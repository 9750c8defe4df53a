/*
 * Turns a QueryCriteria into one SQL statement and runs it. ProcessCriteria creates a
 * ProcessedCriteria and passes it through the join, select, where, group/order and union builders
 * in a fixed order. Each builder reads the criteria and appends to the shared Sql, Parameters,
 * Fields and Aliases. ProcessCriteria itself is handed to the join, where and union builders as a
 * delegate. That way, join subqueries, IN subqueries and union parts are built recursively into
 * their own ProcessedCriteria. ProcessQuery executes the resulting SQL with the collected
 * parameters and wraps the rows in a result object.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Query;
using Prisanix.Metadata.Fields;

namespace Prisanix.Server.Query;

internal class QueryManager
{
    private readonly QueryFieldResolver _resolver;
    private readonly QuerySelectBuilder _selectBuilder;
    private readonly QueryWhereBuilder _whereBuilder;
    private readonly QueryJoinBuilder _joinBuilder;
    private readonly QueryGroupOrderBuilder _groupOrderBuilder;
    private readonly QueryUnionBuilder _unionBuilder;
    private readonly IQueryResultTypeGenerator _resultTypeGenerator;

    public KAppContext AppContext { get; }

    public QueryManager(KAppContext context) : this(context, null)
    {
    }

    /// <summary>
    /// When no generator is injected, ProcessQuery builds one from a server context for typed
    /// results.
    /// </summary>
    internal QueryManager(KAppContext context, IQueryResultTypeGenerator? resultTypeGenerator)
    {
        AppContext = context ?? throw new ArgumentNullException(nameof(context));
        _resultTypeGenerator = resultTypeGenerator;
        _resolver = new QueryFieldResolver(context);
        QueryConditionNormalizer conditionNormalizer = new(_resolver);
        _selectBuilder = new QuerySelectBuilder(context, _resolver);
        _whereBuilder = new QueryWhereBuilder(_resolver, conditionNormalizer, ProcessCriteria);
        _joinBuilder = new QueryJoinBuilder(_resolver, ProcessCriteria);
        _groupOrderBuilder = new QueryGroupOrderBuilder(_resolver);
        _unionBuilder = new QueryUnionBuilder(_resolver, ProcessCriteria);
    }

    internal ProcessedCriteria ProcessCriteria(QueryCriteria criteria)
    {
        if (criteria is null)
        {
            throw new ArgumentNullException(nameof(criteria));
        }

        ProcessedCriteria result = new(criteria)
        {
            Sql = "SELECT " + (criteria.UseDistinct ? "DISTINCT " : string.Empty),
        };

        // The main object's table is registered under the alias "mo", which the FROM clause and
        // the default code-field select both use.
        result.Aliases.Add("mo", _resolver.GetTableNameByObjectName(criteria.ObjectName, result));
        // The steps append to Sql left to right, so their order matters. Join aliases are
        // registered before select fields are normalized, and FROM follows the select list. The
        // union step runs last because it may wrap the whole statement in an outer SELECT.
        _joinBuilder.PrepareAliases(result);
        _selectBuilder.Build(result);
        result.Sql += $" FROM {_resolver.GetTableNameByObjectName(criteria.ObjectName, result)} mo ";
        _joinBuilder.AppendJoins(result);
        _whereBuilder.Build(result);
        _groupOrderBuilder.BuildGroup(result);
        _groupOrderBuilder.BuildHaving(result);
        _groupOrderBuilder.BuildOrder(result);
        _unionBuilder.Apply(result);

        return result;
    }

    public IQueryResult ProcessQuery(QueryCriteria criteria, Type resultType)
    {
        if (criteria is null)
        {
            throw new ArgumentNullException(nameof(criteria));
        }

        if (resultType is null)
        {
            throw new ArgumentNullException(nameof(resultType));
        }

        ProcessedCriteria processed = ProcessCriteria(criteria);
        IList<KDataRow> rows = AppContext.Data.ExecuteToList(processed.Sql, processed.Parameters.ToArray());

        if (resultType == typeof(QueryResult))
        {
            return new QueryResult(AppContext.Name, rows, processed.Fields, processed.CurrentField);
        }

        // Any result type other than QueryResult needs a generated class. The injected generator
        // is used if present; otherwise a KServerContext supplies one, and any other context type
        // throws.
        IQueryResultTypeGenerator generator = _resultTypeGenerator ?? (AppContext as KServerContext is { } serverContext
            ? new ServerQueryResultTypeGenerator(serverContext)
            : throw new PrisanixException("Typed query results require server context."));
        Type queryResultType = generator.Generate(resultType);
        // The generated type must have a constructor taking the context name, rows, field list and
        // current field, in that order.
        return (IQueryResult)Activator.CreateInstance(queryResultType, System.Reflection.BindingFlags.CreateInstance, null, [AppContext.Name, rows, processed.Fields, processed.CurrentField], System.Globalization.CultureInfo.CurrentCulture)!;
    }

    /// <summary>
    /// Holds the mutable state shared by the builders for one criteria. Each nested criteria gets
    /// its own instance, and the caller copies that instance's Sql and Parameters into the outer
    /// one.
    /// </summary>
    internal class ProcessedCriteria
    {
        public ProcessedCriteria(QueryCriteria criteria)
        {
            Criteria = criteria ?? throw new ArgumentNullException(nameof(criteria));
            Fields = [];
            Parameters = [];
            Aliases = [];
            JoinCriterias = [];
            Sql = string.Empty;
            OrderSql = string.Empty;
            GroupSql = string.Empty;
            HavingSql = string.Empty;
        }

        public QueryCriteria Criteria { get; }
        public string Sql { get; set; }
        public string OrderSql { get; set; }
        public string GroupSql { get; set; }
        public string HavingSql { get; set; }
        public List<object> Parameters { get; }
        public Field? CurrentField { get; set; }
        public List<Field> Fields { get; }
        public Dictionary<string, string> Aliases { get; }
        public Dictionary<string, ProcessedCriteria> JoinCriterias { get; }
    }
}
