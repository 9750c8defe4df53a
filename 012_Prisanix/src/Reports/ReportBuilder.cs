using System;
using System.Collections.Generic;
using Prisanix.Query;
using Prisanix.Services;

namespace Prisanix.Reports;

/// <summary>
/// API производства отчётов для скриптовых сервисов.
/// Оборачивает хост (обычно BaseService) и сводит типовые запросы, фильтры по справочнику,
/// сопоставления строк→группы и расчётные выражения к вызовам фреймворка.
/// </summary>
public sealed class ReportBuilder
{
    private readonly IReportHost _host;

    /// <summary>
    /// A service is wrapped in BaseServiceReportHost, so scripts can pass their BaseService
    /// directly.
    /// </summary>
    public ReportBuilder(BaseService service) : this(new BaseServiceReportHost(service))
    {
    }

    public ReportBuilder(IReportHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public IReportHost Host => _host;

    # region Группировки

    public static List<TreeGroup> GroupsFromLines(IEnumerable<string> linesList, IEnumerable<string> checkedLines, params ReportGroupMap[] maps)
    {
        return ReportGroups.FromLines(linesList, checkedLines, maps);
    }

    # endregion

    # region Расчёты

    public static decimal Div(object dividend, object divisor)
    {
        return ReportMath.Div(dividend, divisor);
    }

    public static decimal Pct(object part, object whole)
    {
        return ReportMath.Pct(part, whole);
    }

    public static decimal Neg(object value)
    {
        return ReportMath.Neg(value);
    }

    # endregion

    # region Запросы с фильтром по справочнику

    /// <summary>
    /// An empty or null code list adds no condition, so the query is left unfiltered rather than
    /// returning nothing.
    /// </summary>
    public void WhereInDict(QueryCriteria criteria, string field, string dictionary, IEnumerable<int> codes)
    {
        ReportFilters.WhereInDict(criteria, _host.AppContext, field, dictionary, codes);
    }

    public void WhereInDict(RestQueryTemplate query, string field, string dictionary, IEnumerable<int> codes)
    {
        ReportFilters.WhereInDict(query, _host.AppContext, field, dictionary, codes);
    }

    public void WhereInDict(TwoDatesRestQueryTemplate query, string field, string dictionary, IEnumerable<int> codes)
    {
        ReportFilters.WhereInDict(query, _host.AppContext, field, dictionary, codes);
    }

    # endregion

    # region Вывод

    /// <summary>
    /// Создаёт компоновщик шаблона (ReportLayout к IReportOutput). Новый код несёт типизированный
    /// вывод через ReportLayout; прямой доступ к IReportOutput остаётся для совместимости.
    /// </summary>
    public ReportLayout Create(string template)
    {
        // Each call creates a new report output from the host, so layouts never share state.
        return new ReportLayout(_host.CreateReport(template));
    }

    # endregion

    # region Спецификация отчёта

    public IReportOutput Execute(ReportSpec spec, IReportParamSource parameters)
    {
        return new ReportSpecExecutor(_host).Execute(spec, parameters);
    }

    /// <summary>Выполняет описание из метаданных и параметров запуска.</summary>
    public IReportOutput Execute(UI.ReportDslMetadata metadata, IReportParamSource parameters)
    {
        // Metadata is first turned into a ReportSpec, so both overloads run the same executor.
        return Execute(ReportSpecParser.FromMetadata(metadata), parameters);
    }

    /// <summary>
    /// Имена элементов справочника по выбранным кодам. Возвращает null, когда кодов нет.
    /// </summary>
    public string Names(string dictionary, IEnumerable<int> codes)
    {
        // Returns null instead of an empty string so that header parameters can be left unset.
        if (!ReportParamResolver.HasValues(codes))
        {
            return null;
        }

        return _host.GetDictNames(dictionary, codes);
    }

    # endregion
}
