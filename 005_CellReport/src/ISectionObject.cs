/*
 * Lets a section object supply parameter values by name and report its name.
 */
namespace CellReport;

public interface ISectionObject
{
    object? GetParamValue(string param);
    string? GetObjectName();
}
