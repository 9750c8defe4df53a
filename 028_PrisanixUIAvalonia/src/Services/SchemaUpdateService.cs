/*
 * Brings the database schema in line with the configuration after the user agrees to it. The
 * update is skipped when there is no configurator or the quick check passes. Otherwise the user is
 * shown the pending changes, a lock held by another session is handled if the user agrees, and the
 * changes are applied under a database lock. The method returns false when the user declines or
 * the lock cannot be cleared. Exceptions from applying the changes propagate only after the lock
 * has been released.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix;
using Prisanix.UI.Avalonia.DatabaseUpdate;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ServiceForms;

namespace Prisanix.UI.Avalonia.Services
{
    public static class SchemaUpdateService
    {
        public static async Task<bool> RunAsync(Window owner)
        {
            var context = KApp.Context;
            var configurator = context?.Configurator;
            if (configurator == null || configurator.FastCheckDatabase())
                return true;

            var changes = configurator.GetChanges(context);
            if (!await DatabaseUpdateWindow.ShowAsync(owner, changes).ConfigureAwait(true))
                return false;

            var curr = context.Users.CurrentUser;
            if (configurator.IsDatabaseLocked(curr.Code))
            {
                if (!await AvaloniaDialogs.ConfirmAsync(owner,
                        L.Get("#Utils/DatabaseLockedTryToUnlock"),
                        L.Get("#Error")).ConfigureAwait(true))
                    return false;

                context.Events.RaiseEvent(new Prisanix.Events.UpdateLockEventData(curr.Code));
                // Waits two event-check intervals so other sessions can react to the UpdateLock
                // event before locks are cleared.
                await Task.Delay(Prisanix.Events.EventManager.CheckEventsInterval * 2).ConfigureAwait(true);
                // Seconds is the seconds component of the span. For example, an interval of 1000
                // ms gives 2000 ms, so Seconds is 2 and the value passed is 3.
                context.Lock.ClearLocks(
                    TimeSpan.FromMilliseconds(Prisanix.Events.EventManager.CheckEventsInterval * 2).Seconds + 1);
                if (configurator.IsDatabaseLocked(curr.Code))
                {
                    await AvaloniaDialogs.ShowErrorAsync(owner, L.Get("#Utils/DatabaseLocked")).ConfigureAwait(true);
                    return false;
                }
            }

            try
            {
                // Locking happens inside the try block, so the release runs even if locking or
                // applying the changes throws.
                configurator.LockDatabase(curr.Code);
                configurator.ApplyChanges(context);
            }
            finally
            {
                configurator.ReleaseDatabase(curr.Code);
            }

            await AvaloniaDialogs.ShowInfoAsync(owner, L.Get("#DatabaseUpdate/Complete")).ConfigureAwait(true);
            return true;
        }
    }
}
