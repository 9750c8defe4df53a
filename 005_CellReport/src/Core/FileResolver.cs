using System;

namespace CellReport.Core
{
    /// <summary>
    /// Используется при печати. Позволяет получить динамически определяемое имя файла. Вызывается из таблицы ($PrintFileName)
    /// </summary>
    public static class FileResolver
    {
        /// <summary>
        /// Обработчик, возвращающий содержимое файла по его имени
        /// </summary>
        public static event Func<string, byte[]> OnResolve;

        /// <summary>
        /// Returns null when no handler is subscribed, so callers must treat null as "file not
        /// found" rather than empty content.
        /// </summary>
        public static byte[] Resolve(string fileName)
        {
            // Copied to a local so an unsubscribe on another thread between the check and the call
            // cannot leave a null delegate.
            var result = OnResolve;

            if(result != null)
            {
                return result(fileName);
            }

            return null;
        }
    }
}
