using System.Linq;
using Prisanix.Services;

namespace CommonServices.Dictionaries
{
	/// <summary>
	/// Справочник форм ценников
	/// </summary>
	[Service("Формы ценников")]
	public class TicketsFormsDict : BaseService
	{
		/// <summary>
		/// Имя справочника
		/// </summary>
		public const string DictName = "Формы ценников";

		/// <summary>
		/// Метод, который заполняет список форм.
		/// </summary>
		[ServiceMethod]
		public void Load(out System.Collections.Generic.IEnumerable<string> templateItems)
		{
			// Names matching either pattern are joined; a name matching both appears twice, and
			// the result is materialized once.
			templateItems = AppContext.Resources.GetAllResourceNames("*Ценник*.tcr*").Concat(AppContext.Resources.GetAllResourceNames("*Ticket*.tcr*")).ToArray();
		}
	}
}
