namespace CellReport.Export.Image;

using CellReport.Core;
using CellReport.Presenters;

public class ImageExporter : BaseExporter
{
    /// <summary>
    /// Класс для экспорта отчета в Image
    /// </summary>
    /// <param name="manager">Менеджер ячеек. Необходимо давать доступ к данным для записи</param>
    public ImageExporter(CellManager manager, BaseRenderer renderer) : base(manager)
    {
        // Without a renderer the factory is used; if that is also unset, the presenter receives
        // null.
        renderer ??= BaseExporter.RendererFactory?.Create();

        _presenter = new ImagePresenter(manager, renderer);
    }

    public ImageExporter(CellReport.ReportDocument document) : this(document.Manager, null)
    {
    }

    public ImageExporter(CellManager manager) : this(manager, null)
    {
    }

    private ImagePresenter _presenter;

    /// <summary>
    /// Наименование формата
    /// </summary>
    public override string Name => "Image";

    /// <summary>
    /// Возвращает расширение файла
    /// </summary>
    public override string Extension => "png";

    /// <summary>
    /// Сохранений в Image (PNG)
    /// </summary>
    /// <param name="stream">Поток, куда необходимо вывести данные</param>
    public override void ExportTo(Stream stream)
    {
        // An empty or null result writes nothing, leaving the stream unchanged.
        byte[] data = _presenter.Render();
        if (data is not null && data.Length > 0)
        {
            stream.Write(data, 0, data.Length);
        }
    }
}
