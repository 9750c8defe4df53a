using System;

namespace Prisanix.Modules
{
    /// <summary>
    /// Информация о модуле в Json формате. Сохраняется в файл "module.manifest.json" в корне модуля.
    /// </summary>
    public class ModuleInfo
    {
        /// <summary>
        /// Уникальный иентификатор модуля.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Название модуля.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Категории модуля.
        /// </summary>
        public string[] Categories { get; set; }

        /// <summary>
        /// Короткое описание.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Подробное описание.
        /// </summary>
        public string[] DescriptionLong { get; set; }

        /// <summary>
        /// Версия модуля, для которого указанна эта информация.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Максимально миниамальная версия модуля, с которой совместим этот.
        /// </summary>
        public string MinVersion { get; set; }

        /// <summary>
        /// Миимально допустимая версия приложения для установки этого модуля.
        /// </summary>
        public string MinAppVersion { get; set; }

        /// <summary>
        /// История изменений вида {{Версия модуля}}: {{Описание}}.
        /// </summary>
        public string[] ChangeLog { get; set; }

        /// <summary>
        /// Модули, с которыми конфликтует этот.
        /// </summary>
        public Guid[] IncompatibleIds { get; set; }
    }
}
