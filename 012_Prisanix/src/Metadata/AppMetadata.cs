/*
 * Builds and holds an application's metadata model from resources loaded through a context.
 * FillFromContext reads the application description, domains and object descriptions, updating the
 * entry with a matching name or appending a new one, then calls ReloadForms to rebuild styles,
 * actions and forms and merge form parts into them, and finally appends wizards. The list
 * properties are typed read-only but are changed by casting them back to List<T>, so they must
 * hold List instances. The All list and the lookups by dictionary name and document type id are
 * built once on first use under a shared lock, and nothing here resets them, so they reflect the
 * lists as they were at first access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata.Fields;
using Prisanix.UI;
using Prisanix.Database.Metadata;

namespace Prisanix.Metadata
{
    [Serializable]
    public class AppMetadata : IAppMetadata
    {
        /// <summary>
        /// Static, so a single lock is shared by every instance and guards the lazy builds of the
        /// three caches.
        /// </summary>
        private static readonly object SynchRoot = new();

        /// <summary>
        /// Forms registered through AddForm, kept apart so ReloadForms can put them back ahead of
        /// the forms loaded from resources.
        /// </summary>
        [NonSerialized]
        [JsonIgnore]
        private readonly List<FormMetadata> _addedForms = new();

        /// <summary>
        /// Volatile so the unlocked null check in GetAll sees either null or a fully built list.
        /// </summary>
        [NonSerialized]
        [JsonIgnore]
        private volatile List<BaseMetadata> _all;

        [NonSerialized]
        [JsonIgnore]
        private volatile Dictionary<string, DictionaryMetadata> _dictionariesByNames;

        [NonSerialized]
        [JsonIgnore]
        private volatile Dictionary<string, DocumentMetadata> _documentsByTypes;

        [JsonIgnore]
        public IEnumerable<BaseMetadata> All => GetAll();

        /// <summary>
        /// Recomputed on every access, not cached.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<DictionaryMetadata> DictionariesInSafeOrder => GetDictionariesInSafeOrder();

        [JsonInclude]
        public ApplicationDescription AppDescription { get; private set; }

        [JsonInclude]
        public IReadOnlyList<DomainMetadata> Domains { get; private set; } = new List<DomainMetadata>();

        [JsonInclude]
        public IReadOnlyList<DictionaryMetadata> Dictionaries { get; private set; } = new List<DictionaryMetadata>();

        [JsonInclude]
        public ConstantsMetadata Constants { get; private set; }

        [JsonInclude]
        public UserMetadata Users { get; private set; }

        [JsonInclude]
        public CommonDocumentMetadata CommonDocuments { get; private set; }

        [JsonInclude]
        public IReadOnlyList<DocumentMetadata> Documents { get; private set; } = new List<DocumentMetadata>();

        [JsonInclude]
        public IReadOnlyList<RegisterMetadata> Registers { get; private set; } = new List<RegisterMetadata>();

        [JsonInclude]
        public IReadOnlyList<StorageMetadata> Storages { get; private set; } = new List<StorageMetadata>();

        [JsonInclude]
        public IReadOnlyList<FormMetadata> Forms { get; private set; } = new List<FormMetadata>();

        [JsonInclude]
        public IReadOnlyList<StyleMetadata> Styles { get; private set; } = new List<StyleMetadata>();

        [JsonInclude]
        public IReadOnlyList<ActionListMetadata> Actions { get; private set; } = new List<ActionListMetadata>();

        [JsonInclude]
        public IReadOnlyList<WizardMetadata> Wizards { get; private set; } = new List<WizardMetadata>();

        [JsonInclude]
        public OrgStructMetadata OrgStructs { get; private set; }

        /// <summary>
        /// Used for JSON deserialization and by Clone. A null orgStructs becomes a new instance
        /// with an empty context name, so OrgStructs is never null after this constructor. The
        /// lists are stored as given, and AddMetadata later casts them to List&lt;T&gt;.
        /// </summary>
        [JsonConstructor]
        public AppMetadata(
            ApplicationDescription appDescription,
            ConstantsMetadata constants,
            IReadOnlyList<DomainMetadata> domains,
            IReadOnlyList<DictionaryMetadata> dictionaries,
            UserMetadata users,
            CommonDocumentMetadata commonDocuments,
            IReadOnlyList<DocumentMetadata> documents,
            IReadOnlyList<RegisterMetadata> registers,
            IReadOnlyList<StorageMetadata> storages,
            IReadOnlyList<FormMetadata> forms,
            IReadOnlyList<StyleMetadata> styles,
            IReadOnlyList<ActionListMetadata> actions,
            IReadOnlyList<WizardMetadata> wizards,
            OrgStructMetadata orgStructs = null)
        {
            AppDescription = appDescription;
            Constants = constants;
            Domains = domains;
            Dictionaries = dictionaries;
            Users = users;
            CommonDocuments = commonDocuments;
            Documents = documents;
            Registers = registers;
            Storages = storages;
            Forms = forms;
            Styles = styles;
            Actions = actions;
            Wizards = wizards;
            OrgStructs = orgStructs ?? new OrgStructMetadata(string.Empty);
        }

        /// <summary>
        /// Starts an empty model for a context: the single-object sections get the context name,
        /// and the list properties keep their empty List initializers.
        /// </summary>
        public AppMetadata(string appContextName)
        {
            AppDescription = new ApplicationDescription();
            Users = new UserMetadata(appContextName);
            Constants = new ConstantsMetadata(appContextName);
            CommonDocuments = new CommonDocumentMetadata(appContextName);
            OrgStructs = new OrgStructMetadata(appContextName);
        }

        /// <summary>
        /// Calling this again updates entries with known names in place rather than duplicating
        /// them; only wizards are appended without a name check.
        /// </summary>
        public void FillFromContext(KAppContext context)
        {
            // Only the first application description found is used; when none is found, a default
            // instance replaces any previous one.
            AppDescription = ParametrizedObject.LoadFromResources<ApplicationDescription>(context, "*" + MetaObject.AppFileSuffix)
                .FirstOrDefault() ?? new ApplicationDescription();

            foreach (var domain in ParametrizedObject.LoadFromResources<DomainDescription>(context, "*" + MetaObject.DomainFileSuffix))
            {
                // Find-or-create by name: a domain "Sales" already present is updated, otherwise a
                // new DomainMetadata is appended first and then updated.
                var m = Domains.FirstOrDefault(x => x.ObjectName == domain.Name) ?? AddMetadata(Domains, new DomainMetadata(domain.Name, domain.LocalName, context.Name));
                m.UpdateMetadata(domain);
            }

            foreach (var objDesc in ParametrizedObject.LoadFromResources<ObjectDescription>(context, "*" + MetaObject.ObjectFileSuffix))
            {
                // Descriptions that match none of these types are skipped.
                switch (objDesc)
                {
                    case UserObjectDescription d:
                        // Users, OrgStructs and Constants are only updated when they are not null.
                        Users?.UpdateMetadata(d);
                        break;
                    case OrgStructObjectDescription d:
                        OrgStructs?.UpdateMetadata(d);
                        break;
                    case ConstantsObjectDescription d:
                        Constants?.UpdateMetadata(d);
                        break;
                    case CommonDocumentObjectDescription d:
                        CommonDocuments.UpdateMetadata(d);
                        break;
                    case DictionaryObjectDescription d:
                        {
                            var m = Dictionaries.FirstOrDefault(m => m.ObjectName == objDesc.Name) ?? AddMetadata(Dictionaries, new DictionaryMetadata(d.Name, d.LocalName, context.Name));
                            m.UpdateMetadata(d);
                        }
                        break;
                    case DocumentObjectDescription d:
                        {
                            var m = Documents.FirstOrDefault(m => m.ObjectName == objDesc.Name) ?? AddMetadata(Documents, new DocumentMetadata(d.Name, d.LocalName, context.Name));
                            // Documents and registers also receive the context when updated.
                            m.UpdateMetadata(d, context);
                        }
                        break;
                    case StorageObjectDescription d:
                        {
                            var ss = Storages.FirstOrDefault(m => m.ObjectName == objDesc.Name) ?? AddMetadata(Storages, new StorageMetadata(d.Name, d.LocalName, context.Name));
                            ss.UpdateMetadata(d);
                        }
                        break;
                    case RegisterObjectDescription d:
                        {
                            var m = Registers.FirstOrDefault(m => m.ObjectName == objDesc.Name) ?? AddMetadata(Registers, new RegisterMetadata(d.Name, d.LocalName, context.Name));
                            m.UpdateMetadata(d, context);
                        }
                        break;
                }
            }

            // Runs after dictionaries are loaded, because ReloadForms adds a default list form for
            // each dictionary.
            ReloadForms(context);

            // Each call appends the loaded wizards again.
            foreach (var wizardDesc in ParametrizedObject.LoadFromResources<WizardMetadata>(context, "*" + MetaObject.WizardFileSuffix))
                AddMetadata(Wizards, wizardDesc);
        }

        /// <summary>
        /// Throws InvalidCastException if the list is not a List&lt;T&gt;, for example an array
        /// passed to the JSON constructor.
        /// </summary>
        public T AddMetadata<T>(IReadOnlyList<T> list, T metadata)
        {
            ((List<T>)list).Add(metadata);
            return metadata;
        }

        public void AddMetadata<T>(IReadOnlyList<T> list, IEnumerable<T> metadatas)
        {
            ((List<T>)list).AddRange(metadatas);
        }

        /// <summary>
        /// Also recording the form in _addedForms is what lets it survive a later ReloadForms.
        /// </summary>
        public void AddForm(FormMetadata form)
        {
            _addedForms.Add(form);
            AddMetadata(Forms, form);
        }

        /// <summary>
        /// Replaces Styles, Actions and Forms. The steps are: added forms, then loaded forms, then
        /// removal of duplicate names, then form parts merged in, then a default list form for each
        /// dictionary that lacks one.
        /// </summary>
        public void ReloadForms(KAppContext context)
        {
            var forms = new List<FormMetadata>();
            forms.AddRange(_addedForms);

            var styles = new Dictionary<string, GridViewColumnStyleMetadata>();
            // Keyed by name, so a later resource with the same name overwrites an earlier one;
            // unnamed styles are dropped.
            foreach (GridViewColumnStyleMetadata style in ParametrizedObject.LoadFromResources<GridViewColumnStyleMetadata>(context, "*" + MetaObject.FormFileSuffix).Where(s => !string.IsNullOrEmpty(s.Name)))
                styles[style.Name] = style;

            var controlStyles = new Dictionary<string, ControlStyleMetadata>();
            foreach (ControlStyleMetadata controlStyle in ParametrizedObject.LoadFromResources<ControlStyleMetadata>(context, "*" + MetaObject.FormFileSuffix).Where(s => !string.IsNullOrEmpty(s.Name)))
                controlStyles[controlStyle.Name] = controlStyle;

            // Grid column styles come before control styles.
            var allStyles = new List<StyleMetadata>();
            allStyles.AddRange(styles.Values);
            allStyles.AddRange(controlStyles.Values);
            Styles = allStyles;

            var actions = new Dictionary<string, ActionListMetadata>();
            foreach (ActionListMetadata action in ParametrizedObject.LoadFromResources<ActionListMetadata>(context, "*" + MetaObject.FormFileSuffix).Where(s => !string.IsNullOrEmpty(s.Name)))
                actions[action.Name] = action;
            Actions = actions.Values.ToList();

            // Loaded forms come after added forms, which decides which copy survives the duplicate
            // pass below.
            forms.AddRange(ParametrizedObject.LoadFromResources<FormMetadata>(context, "*" + MetaObject.FormFileSuffix));

            // Remove dublicated forms
            for (int i = 0; i < forms.Count; i++)
            {
                // A form is removed while more than one named form shares its name, and i--
                // re-checks the slot that shifted down. With named forms "A" at 0 and 3, index 0
                // is removed and the later one stays, because its count is then 1. So a resource
                // form replaces an added form of the same name.
                if (forms.Count(f =>
                    (
                        f.Name == forms[i].Name && f.HaveParam(p => p.Name) && !string.IsNullOrEmpty(f.Name)
                    ))> 1)
                    forms.RemoveAt(i--);
            }

            // Parts are merged before default dictionary forms are added, so those generated forms
            // receive no parts.
            LoadFormParts(context, forms);

            // Add dictionary forms
            foreach (var dictionaryMetadata in Dictionaries)
            {
                // A dictionary gets a default list form only if no DictionaryListFormMetadata
                // already names it.
                if (!forms.OfType<DictionaryListFormMetadata>().Any(f => f.DictionaryName == dictionaryMetadata.ObjectName))
                {
                    forms.Add(DictionaryListFormMetadata.CreateDefault(dictionaryMetadata.ObjectName));
                }
            }

            Forms = forms;
        }

        /// <summary>
        /// Applies each part to every form whose name equals the part's FormName, or to all forms
        /// when FormName is empty, at the FormPartsContainer named ContainerName. Passes repeat
        /// until one changes nothing. This means a part whose container is supplied by another part
        /// is applied on a later pass.
        /// </summary>
        private void LoadFormParts(KAppContext context, List<FormMetadata> forms)
        {
            // Sort keys stored as params on the controls: the position, and the order within that
            // position. They remain on the controls afterwards.
            var sortIndex1Name = "$Index1";
            var sortIndex2Name = "$Index2";
            var parts = ParametrizedObject.LoadFromResources<FormPart>(context, "*" + MetaObject.FormFileSuffix);
            // Records which parts have been applied at each container; it is what ends the while
            // loop.
            var processed = new Dictionary<FormPartsContainer, HashSet<FormPart>>();

            bool changed = true;
            while (changed)
            {
                changed = false;

                foreach (var partMetadata in parts)
                {
                    foreach (var formMetadata in forms.Where(f => f.Name == partMetadata.FormName || string.IsNullOrEmpty(partMetadata.FormName)))
                    {
                        // Returns the object whose ChildObjects directly contain the named
                        // container, not the container itself, because new controls are placed
                        // among the container's siblings.
                        var controlContainer = GetContainerAndParent(formMetadata, partMetadata.ContainerName, out var container);
                        if (controlContainer != null)
                        {
                            if (!processed.TryGetValue(container, out var set))
                            {
                                set = new HashSet<FormPart>();
                                processed.Add(container, set);
                            }

                            // HashSet.Add returns false for a part already applied at this
                            // container, so no part is applied twice there.
                            if (set.Add(partMetadata))
                            {
                                // Control was added
                                changed = true;

                                var list = controlContainer.ChildObjects.ToList();

                                // Replace mode swaps each existing child whose Name equals the
                                // Name of a part child; part children without a match are not
                                // added.
                                if (partMetadata.Replace)
                                {
                                    // Replace controls in container
                                    for (int j = 0; j < list.Count; j++)
                                    {
                                        foreach (var part in partMetadata.ChildObjects)
                                        {
                                            if (list[j].HaveParam("Name") && part.HaveParam("Name") &&
                                                list[j].GetParam<string>("Name") == part.GetParam<string>("Name"))
                                            {
                                                list[j] = part;
                                            }
                                        }
                                    }

                                    controlContainer.ChildObjects = list;
                                }
                                else
                                {
                                    // Sort old controls by the container
                                    int index = 0;
                                    // Existing children take their list position as the first key.
                                    // The second key is int.MaxValue unless already set, so they
                                    // sort after inserted controls that share their position.
                                    foreach (var control in list)
                                    {
                                        control.SetParam(sortIndex1Name, index);
                                        if (!control.HaveParam(sortIndex2Name))
                                            control.SetParam(sortIndex2Name, int.MaxValue);
                                        index++;
                                    }

                                    // By default, new controls go to the container's own position,
                                    // so they land just before it. An Index "p.s" sets position p
                                    // and a starting sub-order s. For example, Index "2.1" with
                                    // two controls gives keys (2,1) and (2,2), placing both before
                                    // the original child at 2, whose key is (2,MaxValue).
                                    var to = list.IndexOf(container);
                                    int skipAfterTo = 0;

                                    if (partMetadata.HaveParam(p => p.Index))
                                    {
                                        var split = partMetadata.Index.Split('.');
                                        if (split.Length > 0)
                                            to = DataConverter.ToInt32(split[0], to);
                                        if (split.Length > 1)
                                            skipAfterTo = DataConverter.ToInt32(split[1]);
                                    }

                                    // Sort new controls by the group container                                 
                                    foreach (var control in partMetadata.ChildObjects)
                                    {
                                        control.SetParam(sortIndex1Name, to);
                                        control.SetParam(sortIndex2Name, skipAfterTo);
                                        list.Add(control);
                                        skipAfterTo++;
                                    }

                                    // Sort
                                    controlContainer.ChildObjects = list
                                        .OrderBy(o => o.GetParam<int>(sortIndex1Name))
                                        .ThenBy(o => o.GetParam<int>(sortIndex2Name)).ToList();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search: children are checked in order, each one's subtree before the next
        /// sibling. It outputs the first FormPartsContainer named containerName and returns its
        /// parent, or null for both when there is none.
        /// </summary>
        private ParametrizedObject GetContainerAndParent(ParametrizedObject control, string containerName, out FormPartsContainer container)
        {
            foreach (var child in control.ChildObjects)
            {
                if (child is FormPartsContainer formPart && formPart.Name == containerName)
                {
                    container = formPart;
                    return control;
                }

                var result = GetContainerAndParent(child, containerName, out container);
                if (result != null)
                    return result;
            }

            container = null;
            return null;
        }

        /// <summary>
        /// Users and Constants are added even when null, while CommonDocuments and OrgStructs are
        /// added only when non-null. Forms, styles, actions and wizards are not part of All.
        /// </summary>
        private IEnumerable<BaseMetadata> GetAll()
        {
            if (_all == null)
            {
                lock (SynchRoot)
                {
                    if (_all == null)
                    {
                        var all = new List<BaseMetadata>();
                        all.AddRange(Domains.ToArray());
                        all.AddRange(Dictionaries.ToArray());
                        all.Add(Users);
                        all.Add(Constants);
                        if (CommonDocuments != null)
                            all.Add(CommonDocuments);
                        if (OrgStructs != null)
                            all.Add(OrgStructs);
                        all.AddRange(Documents.ToArray());
                        all.AddRange(Registers.ToArray());
                        all.AddRange(Storages.ToArray());
                        _all = all;
                    }
                }
            }
            return _all;
        }

        /// <summary>
        /// Entity metadata is cloned with the new context. AppDescription and the Forms, Styles,
        /// Actions and Wizards lists are passed by reference, so adding to them through the clone
        /// also changes them here. The clone starts with empty caches.
        /// </summary>
        public IAppMetadata Clone(KAppContext context)
        {
            var result = new AppMetadata(
                AppDescription,
                (ConstantsMetadata)Constants.Clone(context),
                Domains.Select(i => (DomainMetadata)i.Clone(context)).ToList(),
                Dictionaries.Select(i => (DictionaryMetadata)i.Clone(context)).ToList(),
                (UserMetadata)Users.Clone(context),
                (CommonDocumentMetadata)CommonDocuments.Clone(context),
                Documents.Select(i => (DocumentMetadata)i.Clone(context)).ToList(),
                Registers.Select(i => (RegisterMetadata)i.Clone(context)).ToList(),
                Storages.Select(i => (StorageMetadata)i.Clone(context)).ToList(),
                Forms,
                Styles,
                Actions,
                Wizards,
                (OrgStructMetadata)(OrgStructs ?? new OrgStructMetadata(context.Name)).Clone(context));
            // Copied into the clone's own list so a ReloadForms there restores the same added
            // forms.
            result._addedForms.AddRange(_addedForms);
            return result;
        }

        /// <summary>
        /// First, dictionaries with no owner come first, then those with fewer dictionary fields.
        /// Then, for each entry, the first field pointing to a dictionary further down triggers a
        /// swap, and the same index is checked again. For example, with A at 0 referencing B at 1,
        /// they swap to [B, A], and B is checked at 0.
        /// </summary>
        private IEnumerable<DictionaryMetadata> GetDictionariesInSafeOrder()
        {
            // Sort dictionaries
            // Dictionaries with dictionary fields should go to the end
            var dictionaries = Dictionaries
                .OrderBy(d => d.OwnerDictionary == null ? 0 : 1)
                .ThenBy(d => d.Fields.Count(f => f is DictionaryField)) // Items with 0 dictionary fields go first
                .ToArray();

            // Holds the index that was just swapped into. If the entry re-examined there also
            // points further down, its first such field only clears this marker instead of
            // swapping again.
            int addedItem = int.MinValue;

            for (int i = 0; i < dictionaries.Length; i++)
            {
                var dict = dictionaries[i];
                var fields = dict.Fields.OfType<DictionaryField>().ToArray();
                if (fields.Any())
                {
                    foreach (var field in fields)
                    {
                        // Gives -1 for a name not in the list, which is never greater than i, so
                        // such fields are ignored. The name array is rebuilt for each field
                        // because swaps move entries.
                        int index = Array.IndexOf(dictionaries.Select(d => d.ObjectName).ToArray(), field.DictionaryName);
                        if (index > i)
                        {
                            if (addedItem != i)
                            {
                                // Swap with the referenced dictionary found later in the list
                                dictionaries[i] = dictionaries[index];
                                dictionaries[index] = dict;
                                addedItem = i;
                                i--;
                                break;
                            }
                            else
                            {
                                addedItem = int.MinValue;
                            }
                        }
                    }
                }
            }

            return dictionaries;
        }

        /// <summary>
        /// The name map is built once; with duplicate names the last one wins. Returns null for an
        /// unknown name, and a null name makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public DictionaryMetadata GetDictionary(string name)
        {
            if (_dictionariesByNames == null)
            {
                lock (SynchRoot)
                {
                    if (_dictionariesByNames == null)
                    {
                        var dict = new Dictionary<string, DictionaryMetadata>();
                        foreach (var dictionaryMetadata in Dictionaries)
                        {
                            dict[dictionaryMetadata.ObjectName] = dictionaryMetadata;
                        }

                        _dictionariesByNames = dict;
                    }
                }
            }

            _dictionariesByNames.TryGetValue(name, out var result);
            return result;
        }

        /// <summary>
        /// Same lazy pattern keyed by TypeId: the last document with a given type id wins, and an
        /// unknown id returns null.
        /// </summary>
        public DocumentMetadata GetDocumentByType(string typeId)
        {
            if (_documentsByTypes == null)
            {
                lock (SynchRoot)
                {
                    if (_documentsByTypes == null)
                    {
                        var dict = new Dictionary<string, DocumentMetadata>();
                        foreach (var dictionaryMetadata in Documents)
                        {
                            dict[dictionaryMetadata.TypeId] = dictionaryMetadata;
                        }

                        _documentsByTypes = dict;
                    }
                }
            }

            _documentsByTypes.TryGetValue(typeId, out var result);
            return result;
        }
    }
}
