// -- FILE ------------------------------------------------------------------
// name       : CreateProfile.cs
// project    : Product
// created    : 2026-07-17
// language   : c#
// ---------------------------------------------------------------------------

using System;
using System.Windows.Media.TextFormatting;
using Dapper;
using Windows.Graphics.Printing.Workflow;
using Prisanix.Data.Actions;
using Prisanix.Services;
using Prisanix.UI.Services.Builds;
using Renci.SshNet.Messages.Transport;

namespace Prisanix.UI.Base;

public partial class CreateProfile
{
    /// <summary>
    /// Returns false and sets ValidationMessage when TextEntry is null or empty; any other text
    /// passes, even whitespace only.
    /// </summary>
    public bool ValidateCore()
    {
        if (string.IsNullOrEmpty(ViewModel!.TextEntry))
        {
            // LView is lower-cased with the current culture before being formatted into
            // LEditingError.
            ViewModel!.ValidationMessage = string.Format(LEditingError, LView.ToLower());
            return false;
        }
        return true;
    }
}
