/*
 * Immutable record of one installed module, set once through the constructor. GetPath maps the
 * module to its folder under the machine-wide application data folder, choosing the folder name
 * from InstallId or, when that is empty, from Id and Version.
 */
using System;
using System.IO;

namespace Prisanix.Modules
{
    /// <summary>
    /// Информация о модуле.
    /// </summary>
    [Serializable]
    public class Module
    {
        /// <summary>
        /// Уникальный идентификатор модуля.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Имя модуля.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Краткое описание модуля.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Версия.
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// Id установки.
        /// </summary>
        public Guid InstallId { get; }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="id">Уникальный идентификатор.</param>
        /// <param name="name">Имя модуля.</param>
        /// <param name="description">Описание модуля.</param>
        /// <param name="version">Версия.</param>
        /// <param name="installId">Id установки.</param>
        public Module(Guid id, string name, string description, string version, Guid installId)
        {
            Id = id;
            Name = name;
            Description = description;
            Version = version;
            InstallId = installId;
        }

        /// <summary>
        /// Путь до файлов модуля.
        /// </summary>
        /// <returns></returns>
        public string GetPath()
        {
            // Root for all module folders; the subpath is written with a backslash separator.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Prisanix\Modules");
            // With an empty InstallId and Version "1.2", the folder is "<root>\{Id}-1.2". With any
            // other InstallId it is "<root>\{InstallId}", and Version is ignored.
            return InstallId == Guid.Empty ? Path.Combine(path, Id.ToString() + "-" + Version) : Path.Combine(path, InstallId.ToString());
        }
    }
}
