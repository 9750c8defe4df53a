using System;
using Prisanix.Objects;

namespace Prisanix.UI.Abstractions.Drafts;

/// <summary>
/// Tracks documents with unsaved edits.
/// Registered into <see cref="DocumentDraftBridge.Session"/> by the UI host.
/// </summary>
public interface IDocumentDraftSession
{
    /// <summary>
    /// Documents are keyed by Guid; current supplies the live document on demand.
    /// </summary>
    void Track(Guid code, Func<DocumentObject> current);
    void Untrack(Guid code);
    void Discard(Guid code);
    /// <summary>
    /// Ends the unsaved state after a successful save; Discard instead drops the pending edits.
    /// </summary>
    void MarkSaved(Guid code);
}
