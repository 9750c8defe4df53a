using System.Collections.Generic;

namespace CommonServices.Documents
{
	/// <summary>
	/// Установка ценообразования для импортируемых товаров.
	/// </summary>
	public interface IPricingGoodsMarkups
	{
		/// <summary>
		/// Получить значения наценок для товаров.
		/// </summary>
		/// <param name="goods">Список Id товаров.</param>
		/// <param name="pricesType">Тип цены.</param>
		/// <returns>Список кортежей "Код товара/наценка".</returns>
		List<System.Tuple<int, decimal>> GetGoodsMarkups(IEnumerable<int> goods, int pricesType);

		/// <summary>
		/// Проверка, что нужно установить наценку по умолчанию.
		/// </summary>
		bool CalcFromMarkup();
	}
}
