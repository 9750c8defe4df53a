namespace Prisanix.Query
{
	using System.Collections.Generic;
	using Prisanix.Core;

	/// <summary>
	/// Предназначен для выполнения перемещения по набору первичных сущностей или связанных с ними итоговых сущностей
	/// и получения данных
	/// </summary>
	public interface IQueryResult : IQueryResultItem
	{
		/// <summary>
		/// Group tree for grouped results.
		/// </summary>
		IList<TreeGroup> Groups
		{
			get;
			set;
		}

		/// <summary>
		/// Clone and Copy are separate contracts, and implementations may differ in how deep they
		/// copy.
		/// </summary>
		IQueryResult Clone();
		IQueryResult Copy();
		
		/// <summary>
		/// Позволяет не ходить по результату, а складывать строки в случайном порядке
		/// </summary>
		int Position
		{
			// Setting Position moves the cursor to that row directly.
			get;
			set;
		}

		/// <summary>
		/// Устанавливает курсор в начало
		/// </summary>
		void ToBegin();

		/// <summary>
		/// Переводит курсор на следующую позицию.
		/// </summary>
		/// <returns>Если true - возможна работа с результатом запроса,
		/// иначе - достигнут конец результата запроса.</returns>
		bool Read();

		/// <summary>
		/// Последовательно перемещает результат запроса в начало и вызывает <see cref="Read"/>
		/// </summary>
		/// <returns>Перечисление элементов <see cref="IQueryResultItem"/> </returns>
		IEnumerable<IQueryResultItem> AsEnumerable();

		/// <summary>
		/// Advances to the next group with the given name and returns false when there is none.
		/// </summary>
		bool GetNextGroup(string name = null);

		/// <summary>
		/// Возвращает данные в текущей позиции query result
		/// </summary>
		KDataRow GetRawData();

		/// <summary>
		/// Количество записей
		/// </summary>
		int Count { get; }

		/// <summary>
		/// Добавляет новую запись
		/// </summary>
		void AddRow();

		/// <summary>
		/// Удаляет указанную запись (без сдвига данных)
		/// </summary>
		void RemoveRow(int index);

		/// <summary>
		/// Вставляет новую запись
		/// </summary>
		void InsertRow(int index);

		/// <summary>
		/// Сортировать запись qr1 по поле fieldName ascending or descending
		/// </summary>
		void SortBy(string fieldName, bool asc, bool byCode, int skip = 0);
	}
}
