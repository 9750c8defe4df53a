using System;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;

namespace Prisanix.Reports;

/// <summary>
/// Типизированный компоновщик области вывода (поверх IReportOutput) по общему шаблону
/// дерева отчётов: Шапка → строки дерева с параметрами оформления уровней и
/// привязкой объекта для подробной расшифровки → Подвал с итогами. Отчёты пишут
/// type-safe вызовами, а не строковыми именами параметров.
/// </summary>
public sealed class ReportLayout
{
    /// <summary>
    /// Every call returns this, so output can be chained in the order the sections should appear.
    /// </summary>
    private readonly IReportOutput _output;

    public ReportLayout(IReportOutput output)
    {
        _output = output ?? throw new ArgumentNullException(nameof(output));
    }

    /// <summary>Низлежащий вывод (расширения пользовательских сценариев).</summary>
    public IReportOutput Output => _output;

    # region Секции

    public ReportLayout Header(string section = "Шапка")
    {
        _output.AddSection(section);

        return this;
    }

    public ReportLayout Table(string section = "Таблица")
    {
        _output.AddSection(section);

        return this;
    }

    public ReportLayout Footer(string section = "Подвал")
    {
        _output.AddSection(section);

        return this;
    }

    /// <summary>УстановитьПараметр(): значения секции табличного документа.</summary>
    public ReportLayout Set(string name, object value)
    {
        _output.SetParameter(name, value);

        return this;
    }

    /// <summary>Присоединяет секцию с привязкой объекта расшифровки (если есть).</summary>
    public ReportLayout Join(string section, object sectionObject = null)
    {
        // The overload without an object is used when there is none, so the section gets no
        // drill-down binding.
        if (sectionObject == null)
        {
            _output.JoinSection(section);
        }
        else
        {
            _output.JoinSection(section, sectionObject);
        }

        return this;
    }

    /// <summary>Строка дерева уровня: ВывестиСекцию(уровень[, объект]).</summary>
    public ReportLayout Row(int level, object sectionObject = null)
    {
        // The section name is the level formatted with invariant culture, so the template must
        // contain sections named "0", "1" and so on.
        string section = ReportMath.FormatInvariant(level);

        if (sectionObject == null)
        {
            _output.AddSection(section);
        }
        else
        {
            _output.AddSection(section, sectionObject);
        }

        return this;
    }

    # endregion

    /// <summary>
    /// Параметры оформления узла дерева по полю группировки: документ — курсив;
    /// иначе первый уровень — жирный (если задано); объект расшифровки — справочник или документ.
    /// </summary>
    public ReportLayout SetGroupAppearance(Prisanix.Query.TreeGroup group, object property, bool boldTopLevel, int level)
    {
        if (group == null)
        {
            return this;
        }

        // Document rows are always italic, which takes priority over bold top level even at level
        // 0.
        if (group.FieldName == ReportGroups.DocumentField)
        {
            _output.SetParameter("FontStyle", "Italic");
        }
        else if (boldTopLevel && level == 0)
        {
            _output.SetParameter("FontStyle", "Bold");
        }

        if (property == null)
        {
            return this;
        }

        // Values other than dictionary items or documents get no Type or Code, so those rows have
        // no drill-down parameters.
        if (property is DictionaryObject dictionaryObject)
        {
            _output.SetParameter("Type", dictionaryObject.ObjectName);
            _output.SetParameter("Code", dictionaryObject.Code);
        }
        else if (property is DocumentObject documentObject)
        {
            _output.SetParameter("Type", "Документ");
            _output.SetParameter("Code", documentObject.Code);
        }

        return this;
    }

    /// <summary>
    /// Объект секции строки дерева для расшифровки: документ для поля группы "Документ",
    /// элемент справочника для ссылки на справочник, иначе значение поля.
    /// </summary>
    public static object SectionObject(TreeGroup group, Property property)
    {
        // Null or empty values give no object, so the row is output without drill-down binding.
        if (group == null || property == null || property.IsNull())
        {
            return null;
        }

        if (group.FieldName == ReportGroups.DocumentField)
        {
            // The cast relies on the property of the "Документ" field converting to a document.
            return (DocumentObject)property;
        }

        if (property.Field != null && property.Field.TypeId == FieldTypeId.LinkToDictionary)
        {
            return (DictionaryObject)property;
        }

        return property.GetValue();
    }
}
