using System;
using Prisanix.Objects;

namespace Prisanix.UI.Abstractions.Drafts;

/// <summary>
/// Draft-tracking facade: forwards tracking of documents with unsaved edits to the session
/// registered by the UI host. Without a registered session every call is a no-op.
/// </summary>
public static class DocumentDraftBridge
{
    /// <summary>
    /// Registered session; <c>null</c> = no-op.
    /// </summary>
    public static IDocumentDraftSession? Session { get; set; }

    public static void Track(Guid code, Func<DocumentObject> current)
    {
        // The delegate is kept so the session can fetch the document's current state later, not a
        // snapshot taken at tracking time.
        Session?.Track(code, current);
    }

    public static void Untrack(Guid code)
    {
        Session?.Untrack(code);
    }

    public static void Discard(Guid code)
    {
        Session?.Discard(code);
    }

    public static void MarkSaved(Guid code)
    {
        Session?.MarkSaved(code);
    }

    /// <summary>
    /// Raised only through NotifyCaptured; it fires even when no session is registered.
    /// </summary>
    public static event Action? Captured;

    public static void NotifyCaptured()
    {
        Captured?.Invoke();
    }
}
