/*
 * Implements cooperative locks as rows in aux_locks, keyed by an object name and a code and
 * stamped with the owning user and a time. The Try methods check for a row and insert one inside a
 * transaction on a fresh accessor, reporting any failure as false instead of throwing. UpdateLocks
 * refreshes timestamps and ClearLocks expires old rows. Query arguments follow the order in which
 * each placeholder first appears in the SQL.
 */
using Prisanix.Database;
using System;
using System.Data;
using System.Linq;

namespace Prisanix.Server.Database
{
    public class ServerLock : Lock
    {
        public ServerLock(KAppContext context) : base(context)
        {
        }

        public override bool TryLockUser(Guid userCode)
        {
            return TryLockUser(userCode, ServerUserObjectName);
        }

        /// <summary>
        /// Uses the user's Guid as the code and fails if a row already exists under either the
        /// server or the client object name, so a user holds at most one of the two. Serializable
        /// isolation stops concurrent attempts from both seeing zero and committing. Any exception
        /// becomes false.
        /// </summary>
        public bool TryLockUser(Guid userCode, string objectName)
        {
            var data = AppContext.Data.Create();

            try
            {
                data.BeginTransaction(IsolationLevel.Serializable);
                data.CommandTimeOut = 0;

                if (DataConverter.ToInt32(data.ExecuteScalar("SELECT COUNT(*) FROM aux_locks WHERE Code=@Code AND (Name=@Name1 OR Name=@Name2)", userCode.ToString(), ServerUserObjectName, ClientUserObjectName)) == 0)
                    data.Execute("INSERT INTO aux_locks (Name, Code, UserCode, DateTime) VALUES (@Name, @Code, @User, @DateTime)", objectName, userCode.ToString(), userCode, AppContext.NowDateTime);
                else
                    return false;

                data.CommitTransaction();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every path, including the early false return, so an uncommitted insert
                // is discarded.
                data.RollbackTransaction();
            }
        }

        public override bool TryLock(string objectName, string code)
        {
            var data = AppContext.Data.Create();

            try
            {
                Guid userCode = Guid.Empty;

                if (AppContext.Users.CurrentUser != null)
                    userCode = AppContext.Users.CurrentUser.Code;

                data.BeginTransaction(IsolationLevel.ReadUncommitted);
                data.CommandTimeOut = 0;

                // A missing row is claimed for the current user, or for Guid.Empty when nobody is
                // signed in. An existing row still counts as success when this user owns it: if
                // user A holds (Order, 42), A gets true again and user B gets false.
                if (DataConverter.ToInt32(data.ExecuteScalar("SELECT COUNT(*) FROM aux_locks WHERE Code=@Code AND Name=@Name", code, objectName)) == 0)
                    data.Execute("INSERT INTO aux_locks (Name, Code, UserCode, DateTime) VALUES (@Name, @Code, @User, @DateTime)", objectName, code, userCode, AppContext.NowDateTime);
                else
                    return DataConverter.ToInt32(data.ExecuteScalar("SELECT COUNT(*) FROM aux_locks WHERE Code=@Code AND Name=@Name AND UserCode=@UserCode", code, objectName, userCode)) != 0;

                data.CommitTransaction();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                data.RollbackTransaction();
            }
        }

        public override void ReleaseLock(string objectName, string code)
        {
            var data = AppContext.Data.Create();
            Guid userCode = Guid.Empty;

            if (AppContext.Users.CurrentUser != null)
                userCode = AppContext.Users.CurrentUser.Code;

            // Deletes only the caller's own row; a lock held by another user stays in place.
            data.Execute("DELETE FROM aux_locks WHERE Code=@Code AND Name=@Name AND UserCode=@User", code, objectName, userCode);
        }

        public override void ClearLocks(Guid userCode, int seconds)
        {
            var dataAccessor = AppContext.Data.Create();
            // Removes rows stamped before now minus seconds: with 300 seconds at 12:10:00,
            // anything older than 12:05:00 goes.
            dataAccessor.Execute("DELETE FROM aux_locks WHERE UserCode=@Code AND DateTime < @Date", userCode, AppContext.NowDateTime.AddSeconds(-seconds));
        }

        public override void ClearLocks(int seconds)
        {
            var dataAccessor = AppContext.Data.Create();
            dataAccessor.Execute("DELETE FROM aux_locks WHERE DateTime < @Date", AppContext.NowDateTime.AddSeconds(-seconds));
        }

        public override void UpdateLocks(Guid userCode)
        {
            var dataAccessor = AppContext.Data.Create();
            // Moves all of the user's rows to the current time, keeping them newer than the
            // ClearLocks cutoff.
            dataAccessor.Execute("UPDATE aux_locks SET DateTime=@DateTime WHERE UserCode=@Code", AppContext.NowDateTime, userCode);
        }

        public Guid[] GetServerLockedUsers()
        {
            // Lists users holding a server-side user lock, as taken by the single-argument
            // TryLockUser.
            return AppContext.Data.ExecuteToList("SELECT UserCode FROM aux_locks WHERE Name = @Name", ServerUserObjectName).Select(r => DataConverter.ToGuid(r["UserCode"])).ToArray();
        }
    }
}
