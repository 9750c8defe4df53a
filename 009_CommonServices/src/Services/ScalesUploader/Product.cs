// Missing from the module: the goods item that an IScalesUploader sends to a scale. Members are
// those the uploaders read.
namespace CommonServices.Services.ScalesUploader
{
	/// <summary>
	/// Товар для выгрузки на весы.
	/// </summary>
	public class Product
	{
		/// <summary>Наименование.</summary>
		public string Name { get; set; }

		/// <summary>Состав, строки разделены переводом строки.</summary>
		public string Ingredients { get; set; }

		/// <summary>Код товара.</summary>
		public int GoodCode { get; set; }

		/// <summary>Штучный товар (иначе весовой).</summary>
		public bool Shtuchny { get; set; }

		/// <summary>Цена за единицу.</summary>
		public decimal Price { get; set; }

		/// <summary>Номер PLU на весах.</summary>
		public int PluNumber { get; set; }
	}
}
