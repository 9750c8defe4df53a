using System;
using CommunityToolkit.Mvvm.Input;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ExcelImport;

/// <summary>
/// Excel import, last step: the counts of one import (rows added, rows skipped, dictionary items
/// created) and its messages, with an OK that closes the window.
/// </summary>
public sealed partial class ExcelImportSummaryViewModel
{
    private readonly Action _close;

    public ExcelImportSummaryViewModel(ExcelImportApplyResult result, Action close)
    {
        ArgumentNullException.ThrowIfNull(result);
        _close = close ?? throw new ArgumentNullException(nameof(close));
        SummaryText = L.Format("#ExcelImport/Summary", result.Inserted, result.Skipped, result.CreatedDictionaryItems);
        DetailsText = string.Join(Environment.NewLine, result.Messages);
    }

    public string SummaryText { get; }

    public string DetailsText { get; }

    public bool HasDetails => DetailsText.Length > 0;

    [RelayCommand]
    private void Close() => _close();
}
