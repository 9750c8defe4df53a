/*
 * Hosts a form document in a top-level window. The parameterless constructor passes null, leaving
 * only the XAML setup. Given a document, the window uses it as DataContext, applies the form's
 * declared positive Width and Height, and sets the document's icon if there is one.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Prisanix.UI.Avalonia.ServiceForms;

public partial class MetadataFormWindow : Window
{
    public MetadataFormWindow()
        : this(null)
    {
    }

    public MetadataFormWindow(MetadataFormDocumentViewModel? document)
    {
        InitializeComponent();
        if (document == null)
        {
            return;
        }

        DataContext = document;
        ApplyWindowSize(document.FormMetadata);
        ApplyWindowIcon(document.Icon);
    }

    private void ApplyWindowSize(FormMetadata? form)
    {
        if (form == null)
        {
            return;
        }

        if (form.HaveParam("Width") && form.Width > 0)
        {
            // Size never drops below the minimum: a declared Width of 200 with MinWidth 400 gives
            // 400.
            Width = Math.Max(form.Width, MinWidth);
        }

        if (form.HaveParam("Height") && form.Height > 0)
        {
            Height = Math.Max(form.Height, MinHeight);
        }
    }

    private void ApplyWindowIcon(Bitmap? bitmap)
    {
        if (bitmap == null)
        {
            return;
        }

        try
        {
            Icon = new WindowIcon(bitmap);
        }
        catch
        {
            // Иконка документа опциональна.
        }
    }
}
