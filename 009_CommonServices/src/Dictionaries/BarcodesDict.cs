using CommonBase;
using Prisanix.Services;

namespace CommonServices.Dictionaries
{
	/// <summary>
	/// Штрихкоды товаров
	/// </summary>
	[Service]
	public class BarcodesDict : BaseService
	{
		/// <summary>
		/// Имя справочника
		/// </summary>
		public static string DictName = "Штрихкоды";

		/// <summary>
		/// Метод, который вычитывает данные со сканера
		/// </summary>
		[ServiceMethod]
		public void ScanerRead(string scanerData)
		{
			var marking = Marking.Create(scanerData);
			// A valid marking stores its EAN as the barcode name; otherwise the raw scanned text
			// is kept.
			Context.DictObject.Name = marking.IsValidMarking ? marking.EAN : scanerData;
		}
	}
}
