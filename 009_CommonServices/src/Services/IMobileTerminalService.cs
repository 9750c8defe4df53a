using System;
using System.Collections.Generic;

namespace CommonServices.Services
{
	/// <summary>
	/// Tuple order is int first, then decimal, although the summary lists quantity before code.
	/// </summary>
	public interface IMobileTerminalService
	{
		/// <summary>
		/// Получить список связанных пар [Количество товара в наборе / Код товара в наборе] для набора
		/// </summary>
		/// <param name="id">Уникальный идентификатор набора</param>
		List<Tuple<int, decimal>> GetSetOfGoods(string id);
	}
}
