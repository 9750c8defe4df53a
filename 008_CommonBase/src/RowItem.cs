using Prisanix.Core;

namespace CommonBase
{
	//Класс строки для сбора базовой информации таблицы документа
	public class RowItem
	{
		/// <summary>
		/// Внутренний номер строки
		/// </summary>
		public int Row { get; private set; }

		/// <summary>
		/// ИД товара
		/// </summary>
		public int Good { get; private set; }

		/// <summary>
		/// Количество
		/// </summary>
		public decimal Qnt { get; set; }

		/// <summary>
		/// Сумма
		/// </summary>
		public decimal Amount { get; set; }

		public RowItem(int row, int good, decimal qnt, decimal amount)
		{
			this.Row = row;
			this.Good = good;
			this.Qnt = qnt;
			this.Amount = amount;
		}

		/// <summary>
		/// Суммирование двух одинаковых строк
		/// </summary>
		/// <param name="item"></param>
		public void SumValues(RowItem item)
		{
			// Row and Good stay unchanged, so the caller must pass a row for the same good.
			Qnt += item.Qnt;
			Amount += item.Amount;
		}

		/// <summary>
		/// Явное приведение Kdatarow к RowItem
		/// </summary>
		/// <param name="kRow"></param>
		public static explicit operator RowItem(KDataRow kRow)
		{
			// The row must have Row, Good, Qnt and Amount holding int, int, decimal and decimal;
			// any other boxed type makes the unboxing throw.
			return new RowItem((int)kRow["Row"], (int)kRow["Good"], (decimal)kRow["Qnt"], (decimal)kRow["Amount"]);
		}

		/// <summary>
		/// Явное приведение RowItem к KDataRow
		/// </summary>
		/// <param name="item"></param>
		public static explicit operator KDataRow(RowItem item)
		{
			// Writes the same four names the reverse cast reads, so a round trip keeps all values.
			KDataRow kRow = new KDataRow(4);
			kRow["Row"] = item.Row;
			kRow["Good"] = item.Good;
			kRow["Qnt"] = item.Qnt;
			kRow["Amount"] = item.Amount;
			return kRow;
		}
	}
}
