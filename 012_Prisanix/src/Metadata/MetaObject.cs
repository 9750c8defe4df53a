namespace Prisanix.Metadata
{
    /// <summary>
    /// Расширения файлов ресурсов конфигурации, которые загружает <see cref="AppMetadata"/>.
    /// </summary>
    public static class MetaObject
    {
        public const string AppFileSuffix = ".app";
        public const string DomainFileSuffix = ".domain";
        public const string ObjectFileSuffix = ".object";
        public const string FormFileSuffix = ".form";
        public const string WizardFileSuffix = ".wizard";
    }
}
