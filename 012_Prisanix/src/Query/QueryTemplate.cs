/*
 * A QueryTemplate holds a QueryCriteria prepared by a subclass and converts to it implicitly.
 * DictCodeNameTemplate prepares one that selects the code and name of a dictionary's non-deleted
 * items, ordered by name.
 */
using Prisanix.Metadata;

namespace Prisanix.Query;

public class QueryTemplate
{
    protected KAppContext AppContext { get; }

    public QueryTemplate(KAppContext context)
    {
        AppContext = context;
    }

    public QueryCriteria? Criteria { get; protected set; }

    public static implicit operator QueryCriteria?(QueryTemplate template)
    {
        // Yields null if the subclass never set Criteria.
        return template.Criteria;
    }
}

public class DictCodeNameTemplate : QueryTemplate
{
    public DictCodeNameTemplate(string dictName, KAppContext context) : base(context)
    {
        // Throws ArgumentException when the dictionary name is unknown.
        var dictMetadata = AppContext.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictName) ??
                               throw new ArgumentException();
        Criteria = new QueryCriteria(dictName)
            .Select(DictionaryMetadata.CodeFieldName)
            .Select(DictionaryMetadata.NameFieldName)
            .Where($"{DictionaryMetadata.DeletedFieldName} = @deleted", false)
            .OrderBy(DictionaryMetadata.NameFieldName);
    }
}
