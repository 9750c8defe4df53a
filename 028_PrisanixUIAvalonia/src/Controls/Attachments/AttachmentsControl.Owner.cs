using System.Linq;
using Prisanix.Core;
using Prisanix.Objects;

namespace Prisanix.UI.Avalonia.Controls.Attachments;

// Binding the control to the dictionary item or document whose attachments it shows, as the form
// builder does (AvaloniaFormBuilder.BuildAttachmentsControl).
public partial class AttachmentsControl
{
    /// <summary>Shows the attachments of <paramref name="owner"/>; null clears the control.</summary>
    public void SetObject(BaseObject? owner)
    {
        _object = owner;
        RefreshAttachments();
    }

    /// <summary>Reads the owner's attachments from the repository again.</summary>
    public void RefreshAttachments()
    {
        var attachments = _object switch
        {
            DictionaryObject dict => KApp.Context.Repository.GetAllAttachments(dict.ObjectName, dict.Code),
            DocumentObject doc => KApp.Context.Repository.GetAllAttachments(doc.ObjectName, doc.Code),
            _ => null
        };
        SetAttachments(attachments ?? Enumerable.Empty<AttachmentObject>(), _object);
    }
}
