namespace CellReport.Localization;

/// <summary>
/// Локализация интерфейса.
/// </summary>
public class LocalizationManager
{
    /// <summary>
    /// Filled only through AddDefaultString; it is read only while no LocalResolver is set.
    /// </summary>
    static readonly Dictionary<string, string> DefaultStrings = new();

    /// <summary>
    /// Регистрация реализации локализации.
    /// </summary>
    public static Func<string, string> LocalResolver;

    /// <summary>
    /// Получение строки локализации.
    /// </summary>
    /// <param name="id">Неименной идентификатор строки вида #033.</param>
    /// <returns>Возвращает строку локализации, соответствующей указанному идентификатору.</returns>
    public static string GetLocalString(string id)
    {
        // A registered resolver gets the identifier unchanged, including any leading #.
        if (LocalResolver != null)
        {
            return LocalResolver(id);
        }
        else
        {
            // Default strings are stored without the #, so "#033" and "033" find the same entry;
            // an unknown identifier is returned as is, without the #.
            if (id.StartsWith("#"))
            {
                id = id.Substring(1); //удаляем # из строки id
            }

            if (!DefaultStrings.TryGetValue(id, out string res))
            {
                res = id;
            }

            return res;
        }
    }

    /// <summary>
    /// Добавление строки по умолчанию.
    /// </summary>
    public static void AddDefaultString(string id, string value)
    {
        DefaultStrings[id] = value;
    }
}
