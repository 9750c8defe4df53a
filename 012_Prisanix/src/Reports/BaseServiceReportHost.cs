/*
 * Adapts a BaseService to IReportHost: query creation, query execution and the app context pass
 * straight to the wrapped service. Created reports are wrapped in ReportDocumentOutput, and
 * dictionary names resolve through QueryHelper with the service's AppContext.
 */
using System;
using System.Collections.Generic;
using Prisanix.Query;
using Prisanix.Services;

namespace Prisanix.Reports;

/// <summary>
/// IReportHost, обёрнутый вокруг существующего BaseService (обратная совместимость с
/// текущими скриптовыми сервисами).
/// </summary>
public sealed class BaseServiceReportHost : IReportHost
{
    private readonly BaseService _service;

    public BaseServiceReportHost(BaseService service)
    {
        // A null service is rejected here, so the forwarding members never check _service.
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public KAppContext AppContext => _service.AppContext;

    public QueryCriteria CreateQueryCriteria(string objectName) => _service.CreateQueryCriteria(objectName);

    public RestQueryTemplate CreateRestQuery(string registerName) => _service.CreateRestQuery(registerName);

    public TwoDatesRestQueryTemplate CreateTwoDatesRestQuery(string registerName) => _service.CreateTwoDatesRestQuery(registerName);

    public QueryResult ExecuteQuery(QueryCriteria criteria) => _service.ExecuteQuery(criteria);

    public IReportOutput CreateReport(string template) => new ReportDocumentOutput(_service.CreateReport(template));

    public string GetDictNames(string dictionary, IEnumerable<int> codes) => QueryHelper.GetDictNames(AppContext, dictionary, codes);

    public string GetLocalString(string key)
    {
        // Returns the key itself when there is no app context, no localization, or the lookup
        // yields null.
        return AppContext?.Localization?.GetLocalString(key, false) ?? key;
    }

    /// <summary>
    /// Writes nothing when the service has no context or no console.
    /// </summary>
    public void WriteToConsole(string message) => _service.Context?.Console?.Write(message);
}
