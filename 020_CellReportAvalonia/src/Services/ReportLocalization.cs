/*
 * Registers the Russian text for every report UI key once, in the static constructor, and resolves
 * keys through LocalizationManager. The static constructor runs before the first call to Get, so
 * any lookup made through this class finds these strings already added. Lookups made directly on
 * LocalizationManager before this class is first touched get no such guarantee.
 */
using CellReport.Localization;

namespace CellReport.Avalonia.Services;

/// <summary>
/// Ключи локализации отчета.
/// </summary>
public static class ReportLocalization
{
    /// <summary>
    /// Keys form a slash-separated hierarchy. Top-level viewer commands sit directly under Report/,
    /// with Search, GoToRow, Export, Print and PageSetup groups below them.
    /// </summary>
    static ReportLocalization()
    {
        // Captions for the report viewer's toolbar and menu commands.
        LocalizationManager.AddDefaultString("Report/ExportToExcel", "Экспорт в Excel");
        LocalizationManager.AddDefaultString("Report/ExportToHtml", "Экспорт в HTML");
        LocalizationManager.AddDefaultString("Report/ExportToImage", "Экспорт в изображение");
        LocalizationManager.AddDefaultString("Report/ExportToPdf", "Экспорт в PDF");
        LocalizationManager.AddDefaultString("Report/Search", "Поиск");
        LocalizationManager.AddDefaultString("Report/GoToLine", "Перейти к строке");
        LocalizationManager.AddDefaultString("Report/Save", "Сохранить");
        LocalizationManager.AddDefaultString("Report/BookMarks", "Закладки");
        LocalizationManager.AddDefaultString("Report/ShowHideGrid", "Отобразить или скрыть сетку");
        LocalizationManager.AddDefaultString("Report/ShowHideHeaders", "Отобразить или скрыть заголовки строк и столбцов");
        LocalizationManager.AddDefaultString("Report/Scale", "Масштаб");
        LocalizationManager.AddDefaultString("Report/Copy", "Копировать");
        LocalizationManager.AddDefaultString("Report/FullScreen", "Во весь экран");

        // Labels of the search dialog. The LookOver and Direction entries caption the scan-order
        // and direction choices that ReportSearchService takes as parameters.
        LocalizationManager.AddDefaultString("Report/Search/Title", "Поиск");
        LocalizationManager.AddDefaultString("Report/Search/FindWhat", "Найти");
        LocalizationManager.AddDefaultString("Report/Search/MatchCase", "Учитывать регистр");
        LocalizationManager.AddDefaultString("Report/Search/All", "Найти все");
        LocalizationManager.AddDefaultString("Report/Search/Next", "Найти далее");
        LocalizationManager.AddDefaultString("Report/Search/Close", "Закрыть");
        LocalizationManager.AddDefaultString("Report/Search/LookOver", "Просматривать");
        LocalizationManager.AddDefaultString("Report/Search/LookOver/ByRows", "По строкам");
        LocalizationManager.AddDefaultString("Report/Search/LookOver/ByColumns", "По столбцам");
        LocalizationManager.AddDefaultString("Report/Search/Direction", "Направление");
        LocalizationManager.AddDefaultString("Report/Search/Direction/Forward", "Вперед");
        LocalizationManager.AddDefaultString("Report/Search/Direction/Backward", "Назад");
        LocalizationManager.AddDefaultString("Report/Search/Result/Content", "Содержимое");
        LocalizationManager.AddDefaultString("Report/Search/Result/Row", "Строка");
        LocalizationManager.AddDefaultString("Report/Search/Result/Column", "Столбец");
        // Text shown when a search finds no match.
        LocalizationManager.AddDefaultString("Report/Search/NotFound", "Искомая комбинация не найдена.");

        // The toolbar caption key is Report/GoToLine, while the dialog keys live under
        // Report/GoToRow. Each must be requested exactly as spelled.
        LocalizationManager.AddDefaultString("Report/GoToRow/Title", "Перейти к строке");
        LocalizationManager.AddDefaultString("Report/GoToRow/RowNumber", "Номер строки");
        LocalizationManager.AddDefaultString("Report/GoToRow/Ok", "ОК");
        LocalizationManager.AddDefaultString("Report/GoToRow/Cancel", "Отмена");

        // ReportExportService shows Export/Error when writing throws IOException, and
        // Export/OpenError when launching the exported file throws Win32Exception.
        LocalizationManager.AddDefaultString("Report/Export/Error", "Невозможно сохранить файл. Возможно, файл занят другим приложением.");
        LocalizationManager.AddDefaultString("Report/Export/OpenError", "Не удалось запустить приложение, ассоциированное с файлом.");

        // Print and page-setup texts. Print/NotSupported is the message of the
        // PlatformNotSupportedException that ReportPrintPlatform throws outside Windows.
        LocalizationManager.AddDefaultString("Report/Print", "Печать");
        LocalizationManager.AddDefaultString("Report/CustomPrint", "Выборочная печать");
        LocalizationManager.AddDefaultString("Report/Preview", "Предварительный просмотр");
        LocalizationManager.AddDefaultString("Report/PageSettings", "Параметры страницы");
        LocalizationManager.AddDefaultString("Report/AutoFitPage", "Автоширина по странице");
        LocalizationManager.AddDefaultString("Report/Print/NotSupported", "Печать поддерживается только в Windows.");
        LocalizationManager.AddDefaultString("Report/Print/Printer", "Принтер");
        LocalizationManager.AddDefaultString("Report/Print/PageRange", "Диапазон страниц");
        LocalizationManager.AddDefaultString("Report/Print/From", "с");
        LocalizationManager.AddDefaultString("Report/Print/To", "по");
        // Contains a {0} placeholder that the caller must fill with a format call before showing
        // the text.
        LocalizationManager.AddDefaultString("Report/Print/OfPages", "из {0}");
        // The margin caption names millimetres as the unit.
        LocalizationManager.AddDefaultString("Report/PageSetup/Margins", "Поля (мм)");
        LocalizationManager.AddDefaultString("Report/PageSetup/Left", "Слева");
        LocalizationManager.AddDefaultString("Report/PageSetup/Right", "Справа");
        LocalizationManager.AddDefaultString("Report/PageSetup/Top", "Сверху");
        LocalizationManager.AddDefaultString("Report/PageSetup/Bottom", "Снизу");
        LocalizationManager.AddDefaultString("Report/PageSetup/Landscape", "Альбомная ориентация");
        LocalizationManager.AddDefaultString("Report/PageSetup/Copies", "Копии");
    }

    /// <summary>
    /// The first call to this method triggers the static constructor. The lookup is then delegated
    /// unchanged to LocalizationManager.GetLocalString.
    /// </summary>
    public static string Get(string id) => LocalizationManager.GetLocalString(id);
}
