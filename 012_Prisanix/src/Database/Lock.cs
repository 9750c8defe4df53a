using System;
using Prisanix.Core;

namespace Prisanix.Database
{
    /// <summary>
    /// Contract for record locks keyed by an object name and a string code; implementations decide
    /// how locks are held.
    /// </summary>
    public abstract class Lock
    {
        public KAppContext AppContext { get; private set; }

        /// <summary>
        /// The context is captured once and cannot be replaced by subclasses.
        /// </summary>
        protected Lock(KAppContext context)
        {
            AppContext = context;
        }
        /// <summary>
        /// Имя объекта, в котором одни системные пользователи блокируют других системных пользователей
        /// </summary>
        public static readonly string ServerUserObjectName = "System Users Server";

        /// <summary>
        /// Имя объекта, в котором клиенты блокируют системных пользователей
        /// </summary>
        public static readonly string ClientUserObjectName = "System Users Client";

        /// <summary>
        /// Пытается заблокировать системного пользователя
        /// </summary>
        /// <param name="userCode">код системного пользователя</param>
        /// <returns></returns>
        public abstract bool TryLockUser(Guid userCode);



        /// <summary>
        /// Пытается заблокировать объект, любой кода.  для ссылочных объектов при Guid.Empty вернет false
        /// </summary>
        /// <param name="objectName">имя класса</param>
        /// <param name="code">код объекта</param>
        /// <returns>true - блокировка успешна, false- блокировка не удалась</returns>
        public abstract bool TryLock(string objectName, string code);

        /// <summary>
        /// Снимает блокировку с объекта, любого кода.
        /// </summary>
        /// <param name="objectName">имя класса</param>
        /// <param name="code">код объекта</param>
        public abstract void ReleaseLock(string objectName, string code);

        /// <summary>
        /// Очищает устаревшие блокировки
        /// </summary>
        /// <param name="userCode">код пользователя</param>
        /// <param name="seconds">количество секунд</param>
        /// <remarks>Удаляет блокировки заданного пользователя, если дата последней блокировки установлена больше чем количество секунд к текущей дате</remarks>
        public abstract void ClearLocks(Guid userCode, int seconds);
        /// <summary>
        /// Очищает устаревшие блокировки
        /// </summary>
        /// <param name="seconds">количество секунд</param>
        /// <remarks>Удаляет любые блокировки, если дата последней блокировки установлена больше чем количество секунд к текущей дате</remarks>
        public abstract void ClearLocks(int seconds);

        /// <summary>
        /// Обновляет все блокировки заданного пользователя
        /// </summary>
        /// <param name="userCode">код пользователя</param>
        public abstract void UpdateLocks(Guid userCode);
    }
}
