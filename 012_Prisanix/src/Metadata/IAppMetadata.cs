/*
 * Application-wide metadata giving read access to domains, dictionaries, users, constants,
 * documents, registers, storages, forms, styles, actions and wizards. Dictionaries can also be
 * looked up by name and documents by type id. Clone returns an IAppMetadata for a given
 * KAppContext.
 */
namespace Prisanix.Metadata
{
	using System.Collections.Generic;
	using Prisanix.Database.Metadata;
	using Prisanix.UI;

	public interface IAppMetadata
	{
		ApplicationDescription AppDescription { get; }

		IEnumerable<BaseMetadata> All { get; }

		IAppMetadata Clone(KAppContext context);

		IReadOnlyList<DomainMetadata> Domains { get; }

		IReadOnlyList<DictionaryMetadata> Dictionaries { get; }

		IEnumerable<DictionaryMetadata> DictionariesInSafeOrder { get; }

		DictionaryMetadata GetDictionary(string name);

		UserMetadata Users { get; }

		ConstantsMetadata Constants { get; }

		IReadOnlyList<DocumentMetadata> Documents { get; }

		DocumentMetadata GetDocumentByType(string typeId);

		CommonDocumentMetadata CommonDocuments { get; }

		OrgStructMetadata OrgStructs { get; }

		IReadOnlyList<RegisterMetadata> Registers { get; }

		IReadOnlyList<StorageMetadata> Storages { get; }

		IReadOnlyList<FormMetadata> Forms { get; }

		IReadOnlyList<StyleMetadata> Styles { get; }

		IReadOnlyList<ActionListMetadata> Actions { get; }

		IReadOnlyList<WizardMetadata> Wizards { get; }

		/// <summary>
		/// Forms are the only collection with add and reload members here; the other collections
		/// are read-only.
		/// </summary>
		void AddForm(FormMetadata form);

		void ReloadForms(KAppContext context);
	}
}
