/*
 * Maps template sections by name and object name in a dictionary the caller owns. One section can
 * be found under several object names and, when allowed, under its name alone. Register adds keys,
 * Unregister removes every key pointing at a section, Find looks up a pair with an optional
 * fallback, and Rebuild refills the whole index from a sequence.
 */
namespace CellReport.Core
{
    internal struct SectionLookupKey : System.IEquatable<SectionLookupKey>
    {
        public readonly string Name;
        public readonly string ObjectName;

        public SectionLookupKey(string name, string objectName)
        {
            // Null becomes empty, so null and "" make the same key and GetHashCode never sees a
            // null string. Comparison is ordinal and case-sensitive.
            Name = name ?? string.Empty;
            ObjectName = objectName ?? string.Empty;
        }

        public bool Equals(SectionLookupKey other)
        {
            return Name == other.Name && ObjectName == other.ObjectName;
        }

        public override bool Equals(object obj)
        {
            return obj is SectionLookupKey && Equals((SectionLookupKey)obj);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so this computes (hash(Name) * 397) ^
            // hash(ObjectName).
            return Name.GetHashCode() * 397 ^ ObjectName.GetHashCode();
        }
    }

    internal static class SectionIndex
    {
        public static void Register(System.Collections.Generic.Dictionary<SectionLookupKey, TemplateSection> index, TemplateSection section)
        {
            if (index == null) throw new System.ArgumentNullException("index");
            if (section == null) throw new System.ArgumentNullException("section");

            // Sections without an object name get the (Name, "") key that Find falls back to.
            // Sections that have one never get that key.
            if (string.IsNullOrEmpty(section.ObjectName))
            {
                index[new SectionLookupKey(section.Name, string.Empty)] = section;
                return;
            }

            index[new SectionLookupKey(section.Name, section.ObjectName)] = section;
            // An ObjectName of "A, B;A" yields keys for the full text, "A" and "B", and any
            // earlier section on the same key is overwritten. Parts made only of spaces survive
            // the split but trim to empty and are skipped.
            foreach (var raw in section.ObjectName.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var key = raw.Trim();
                if (key.Length == 0) continue;
                index[new SectionLookupKey(section.Name, key)] = section;
            }
        }

        public static void Unregister(System.Collections.Generic.Dictionary<SectionLookupKey, TemplateSection> index, TemplateSection section)
        {
            if (index == null || section == null) return;
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws. Matching is by reference, so only this instance's keys are removed.
            var stale = new System.Collections.Generic.List<SectionLookupKey>();
            foreach (var pair in index)
            {
                if (ReferenceEquals(pair.Value, section)) stale.Add(pair.Key);
            }
            for (int i = 0; i < stale.Count; i++)
            {
                index.Remove(stale[i]);
            }
        }

        public static TemplateSection Find(System.Collections.Generic.Dictionary<SectionLookupKey, TemplateSection> index,
            string name, string objectName, bool strict)
        {
            if (index == null) return null;

            var bySignature = new SectionLookupKey(name, objectName ?? string.Empty);
            TemplateSection section;
            if (index.TryGetValue(bySignature, out section)) return section;
            // With entries (Detail, "") and (Detail, "Order"), Find("Detail", "Customer", false)
            // returns the first section, while strict true returns null.
            if (strict) return null;

            var unsigned = new SectionLookupKey(name, string.Empty);
            return index.TryGetValue(unsigned, out section) ? section : null;
        }

        public static void Rebuild(System.Collections.Generic.Dictionary<SectionLookupKey, TemplateSection> index,
            System.Collections.Generic.IEnumerable<TemplateSection> sections)
        {
            // Clearing first drops keys of sections no longer in the sequence. Later sections
            // overwrite earlier ones on shared keys.
            index.Clear();
            foreach (var section in sections)
            {
                Register(index, section);
            }
        }
    }
}
