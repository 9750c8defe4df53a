/*
 * Takes the per-user lock at sign-in and can then require an up-to-date schema. If the lock is
 * already held, the code raises an update event, waits, clears that user's locks and tries once
 * more. ReleaseUserLock clears the current user's locks and swallows any error.
 * EnsureSchemaOkAsync lets only an administrator run the schema update. For any other user it
 * clears the lock and reports false.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ServiceForms;

namespace Prisanix.UI.Avalonia.Services
{
    public static class UserAuthentication
    {
        public static async Task<bool> TryLockCurrentUserAsync(Window owner)
        {
            if (KApp.Context?.Users?.CurrentUser == null)
                return false;

            // Signing in the current user always includes the schema check.
            return await TryLockUserAsync(owner, KApp.Context.Users.CurrentUser.Code, true);
        }

        public static async Task<bool> TryLockUserAsync(Window owner, Guid userCode, bool ensureSchema)
        {
            if (KApp.Context?.Lock == null)
                return false;

            if (KApp.Context.Lock.TryLockUser(userCode))
                return !ensureSchema || await EnsureSchemaOkAsync(owner);

            KApp.Context.Events.RaiseEvent(new Prisanix.Events.UpdateLockEventData(userCode));
            await Task.Delay(Prisanix.Events.EventManager.CheckEventsInterval * 2);
            // The timeout is derived the same way as in SchemaUpdateService: the Seconds component
            // of two intervals, plus 1.
            KApp.Context.Lock.ClearLocks(userCode,
                TimeSpan.FromMilliseconds(Prisanix.Events.EventManager.CheckEventsInterval * 2).Seconds + 1);

            if (!KApp.Context.Lock.TryLockUser(userCode))
            {
                await AvaloniaDialogs.ShowErrorAsync(owner, L.Get("#Utils/UserAlreadyConnected"));
                return false;
            }

            return !ensureSchema || await EnsureSchemaOkAsync(owner);
        }

        public static void ReleaseUserLock()
        {
            if (KApp.Context?.Users?.CurrentUser == null)
                return;

            try
            {
                KApp.Context.Lock.ClearLocks(KApp.Context.Users.CurrentUser.Code, 0);
            }
            catch
            {
            }
        }

        private static async Task<bool> EnsureSchemaOkAsync(Window owner)
        {
            var configurator = KApp.Context?.Configurator;
            if (configurator == null || configurator.FastCheckDatabase())
                return true;

            var user = KApp.Context.Users.CurrentUser;
            // For a non-administrator, the lock taken above is cleared before the error is shown,
            // so a refused sign-in does not leave it behind.
            if (user == null || !user.IsAdmin())
            {
                if (user != null)
                    KApp.Context.Lock.ClearLocks(user.Code, 0);

                await AvaloniaDialogs.ShowErrorAsync(owner, L.Get("#Utils/NeedAdminForUpdateDatabase"));
                return false;
            }

            // The result of the update decides the result of the sign-in.
            return await SchemaUpdateService.RunAsync(owner);
        }
    }
}
