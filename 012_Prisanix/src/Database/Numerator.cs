using System;
using Prisanix.Core;

namespace Prisanix.Database
{
    /// <summary>
    /// Contract for named counters; Get and Next return int although Set accepts a long.
    /// </summary>
    public abstract class Numerator
    {
        public KAppContext AppContext { get; private set; }

        protected Numerator(KAppContext context)
        {
            AppContext = context;
        }

        /// <summary>
        /// Устанавливает значение
        /// </summary>
        /// <param name="name">имя</param>
        /// <param name="value">значение</param>
        /// <param name="lastUpdate">Время обновления</param>
        public abstract void Set(string name, long value, DateTime? lastUpdate = null);

        /// <summary>
        /// Возвращает текущее значение
        /// </summary>
        /// <param name="name">имя</param>
        /// <returns></returns>
        public abstract int Get(string name);

        /// <summary>
        /// Возвращает следующее значение
        /// </summary>
        /// <param name="name">имя</param>
        /// <returns></returns>
        public abstract int Next(string name);

        /// <summary>
        /// Возвращает значение обратно, если значение не совпадает со следующим, если оно равно нему, то функция пытается уменьшить
        /// следующее значение и вернуть его
        /// </summary>
        /// <param name="name">имя</param>
        /// <param name="value"></param>
        public abstract void Cancel(string name, int value);
    }
}
