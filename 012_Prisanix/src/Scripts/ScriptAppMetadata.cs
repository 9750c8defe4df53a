/*
 * Exposes an AppMetadata instance to the NiL.JS script engine. Each getter reads one section of
 * the metadata and wraps it in ScriptMetadata, building new wrappers on every call rather than
 * caching them.
 */
using Prisanix.Metadata;
using Prisanix.Query;
using NiL.JS.Core;
using System.Linq;

namespace Prisanix.Scripts
{
    public class ScriptAppMetadata
    {
        /// <summary>
        /// Set once in the constructor and only read afterwards.
        /// </summary>
        private readonly AppMetadata _metadata;

        public ScriptAppMetadata(AppMetadata metadata)
        {
            _metadata = metadata;
        }

        /// <summary>
        /// Приложение
        /// </summary>
        public ScriptMetadata[] getAll()
        {
            return _metadata.All.Select(m => new ScriptMetadata(m)).ToArray();
        }

        /// <summary>
        /// Справочники
        /// </summary>
        public ScriptMetadata[] getDomains()
        {
            return _metadata.Domains.Select(m => new ScriptMetadata(m)).ToArray();
        }

        /// <summary>
        /// Unlike the other collection getters, this one returns the wrapped dictionaries marshaled
        /// into a JSValue instead of a plain .NET array.
        /// </summary>
        public JSValue getDictionaries()
        {
            return JSValue.Marshal(_metadata.Dictionaries.Select(m => new ScriptMetadata(m)).ToArray());
        }

        /// <summary>
        /// Константы
        /// </summary>
        public ScriptMetadata getConstants()
        {
            // Constants form a single metadata object, so this getter returns one wrapper rather
            // than an array.
            return new ScriptMetadata(_metadata.Constants);
        }

        /// <summary>
        /// Документы
        /// </summary>
        public ScriptMetadata[] getDocuments()
        {
            return _metadata.Documents.Select(m => new ScriptMetadata(m)).ToArray();
        }

        /// <summary>
        /// Общие документы
        /// </summary>
        public ScriptMetadata getCommonDocuments()
        {
            // Common documents are also one metadata object, so this getter returns a single
            // wrapper.
            return new ScriptMetadata(_metadata.CommonDocuments);
        }

        /// <summary>
        /// Регистры
        /// </summary>
        public ScriptMetadata[] getRegisters()
        {
            return _metadata.Registers.Select(m => new ScriptMetadata(m)).ToArray();
        }

        /// <summary>
        /// Стораджи
        /// </summary>
        public ScriptMetadata[] getStorages()
        {
            return _metadata.Storages.Select(m => new ScriptMetadata(m)).ToArray();
        }

        /// <summary>
        /// Wraps whatever the document lookup returns for typeId. The lookup's behaviour when no
        /// document matches is passed through unchanged.
        /// </summary>
        public ScriptMetadata getDocumentByType(string typeId)
        {
            return new ScriptMetadata(_metadata.GetDocumentByType(typeId));
        }

        public ScriptMetadata getDictionary(string name)
        {
            return new ScriptMetadata(_metadata.GetDictionary(name));
        }
    }
}
