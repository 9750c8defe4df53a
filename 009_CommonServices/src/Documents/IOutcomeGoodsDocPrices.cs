using Prisanix.Objects;
using System.Collections.Generic;

namespace CommonServices.Documents
{
	/// <summary>
	/// Интерфейс для документов выбытия (используется для сервисов реализаций и перемещений при повторной обработке на основании).
	/// </summary>
	public interface IOutcomeGoodsDocPrices
	{
		/// <summary>
		/// Вычислить цены товаров.
		/// </summary>
		/// <param name="doc">Документ-владелец.</param>
		/// <param name="goods">Список Id товаров.</param>
		/// <returns>Список кортежей "Код товара/цена товара".</returns>
		List<System.Tuple<int, decimal>> GetPrices(DocumentObject doc, IEnumerable<int> goods);
	}
}
