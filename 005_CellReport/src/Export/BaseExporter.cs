namespace CellReport.Export;

using CellReport.Core;

/// <summary>
/// Базовый класс для всех типов экспорта.
/// </summary>
public abstract class BaseExporter
{
    public BaseExporter(CellManager manager)
    {
        Manager = manager;
    }

    /// <summary>
    /// Менеджер ячеек. Необходимо давать доступ к данным для записи.
    /// </summary>
    public CellManager Manager { get; private set; }

    /// <summary>
    /// Расширение выводимого файла.
    /// </summary>
    public abstract string Extension { get; }

    /// <summary>
    /// Названия типа экспорта.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Вывод в поток.
    /// </summary>
    /// <param name="stream">Поток для записи.</param>
    public abstract void ExportTo(Stream stream);

    /// <summary>
    /// Used by ImageExporter when no renderer is given; if unset, that exporter gets a null
    /// renderer.
    /// </summary>
    public static IRendererFactory RendererFactory { get; set; }
}
