/*
 * Runs an Excel import into a document table part as a chain of modal steps: load a file, choose a
 * data region, map columns to importable fields, pick templates for dictionaries that will get new
 * entries, then apply and show a summary. Any step returning null counts as cancellation and ends
 * the run with false.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CellReport.Core;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ExcelImport;

internal static class ExcelImportWizard
{
    public static async Task<bool> RunAsync(
        Window owner,
        DocumentTableObject table,
        DocTablePartMetadata tablePart,
        string documentName)
    {
        // Missing inputs end the run before any dialog opens.
        if (owner == null || table == null || tablePart == null)
            return false;

        var dialogs = new AvaloniaDialogService(owner);
        var manager = await ExcelImportFilePicker.SelectAndImportAsync(owner);
        if (manager == null)
            return false;

        // A file with zero rows or columns is reported instead of being passed to the region step.
        if (manager.RowsCount <= 0 || manager.ColumnsCount <= 0)
        {
            await dialogs.ShowErrorAsync(L.Get("#ExcelImport/EmptyFile"));
            return false;
        }

        var region = await ExcelImportRegionWindow.ShowAsync(owner, manager);
        if (region == null)
            return false;

        var mappings = await ExcelImportMappingWindow.ShowAsync(
            owner,
            region,
            ExcelImportFields.GetImportableFields(tablePart));
        if (mappings == null)
            return false;

        var templates = await AskTemplatesAsync(dialogs, table, tablePart, region, mappings);
        if (templates == null)
            return false;

        var result = ExcelImportApplier.Apply(table, tablePart, region, mappings, templates);
        await ExcelImportSummaryWindow.ShowAsync(owner, result);
        // True only when at least one row was inserted; cancelling any earlier step also gives
        // false.
        return result.Inserted > 0;
    }

    /// <summary>
    /// Returns null if the user cancels any dictionary selection, which aborts the whole import;
    /// plans that cannot create, or have no new names, get no template.
    /// </summary>
    private static async Task<Dictionary<string, DictionaryObject>?> AskTemplatesAsync(
        IDialogService dialogs,
        DocumentTableObject table,
        DocTablePartMetadata tablePart,
        ExcelDataRegion region,
        IReadOnlyList<ExcelColumnMapping> mappings)
    {
        var templates = new Dictionary<string, DictionaryObject>(StringComparer.OrdinalIgnoreCase);
        var plans = ExcelImportApplier.CollectCreatePlans(table, tablePart, region, mappings);
        foreach (var plan in plans)
        {
            if (!plan.CanCreate || plan.NewNames.Count == 0)
                continue;

            var dictionaryTitle = GetDictionaryTitle(plan.DictionaryName);

            await dialogs.ShowInfoAsync(
                L.Format("#ExcelImport/SelectTemplateHint", plan.NewNames.Count, dictionaryTitle),
                L.Get("#ExcelImport/SelectTemplateTitle"));

            // Loops until an element that is neither a group nor deleted is chosen; each rejection
            // shows an error and reopens the selector.
            while (true)
            {
                DictionaryObject? selected = await dialogs.SelectDictionaryAsync(plan.DictionaryName);
                if (selected == null)
                    return null;

                if (selected.IsGroup)
                {
                    await dialogs.ShowErrorAsync(L.Get("#ExcelImport/TemplateMustBeElement"));
                    continue;
                }

                if (selected.IsDeleted)
                {
                    await dialogs.ShowErrorAsync(L.Get("#ExcelImport/TemplateMustNotBeDeleted"));
                    continue;
                }

                // A later plan for the same dictionary name, in any letter case, overwrites the
                // earlier choice.
                templates[plan.DictionaryName] = selected;
                break;
            }
        }

        return templates;
    }

    /// <summary>
    /// Falls back to the raw name when the context, metadata or definition is missing, or its local
    /// name is empty.
    /// </summary>
    private static string GetDictionaryTitle(string dictionaryName)
    {
        var definition = KApp.Context?.Metadata?.GetDictionary(dictionaryName);
        return !string.IsNullOrEmpty(definition?.LocalName)
            ? L.Text(definition!.LocalName)
            : dictionaryName;
    }
}
