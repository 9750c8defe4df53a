/*
 * Bit flags for column changes that can be combined; for example, Name | Truncate gives 1 + 16 =
 * 17.
 */
namespace Prisanix.Database.Config
{
	using System;

	[Flags]
	public enum ColumnModifications
	{
		None = 0,
		Name = 1,
		Description = 2,
		TypeRecreate = 4,
		TypeUpdate = 8,
		Truncate = 16,
		ForeignKeyAdd = 32,
		ForeignKeyDelete = 64,
		DefConstrAdd = 128
	}
}
