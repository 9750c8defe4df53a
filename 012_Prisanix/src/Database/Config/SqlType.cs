namespace Prisanix.Database.Config
{
	/// <summary>
	/// Типы. Используются и как типы БД и как .Net
	/// </summary>
	public enum SqlType
	{
		/// <summary>
		/// The numbers follow SQL Server system type ids. Keep them stable because values are
		/// stored and compared as those ids.
		/// </summary>
		DateTime2 = 42,
		DateTime = 61,
		Decimal = 106,
		SmallInt = 52,
		Int = 56,
		TinyInt = 48,
		String = 167,
		Text = 35,
		Boolean = 104, // В C# нет типа bit
		Image = 34,
		VarBinary = 165,
		Binary = 173,
		Bigint = 127,
		UniqueIdentifier = 36
	}
}
