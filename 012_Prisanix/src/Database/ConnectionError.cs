/*
 * Result of a database connection attempt, with None meaning no error occurred.
 */
namespace Prisanix.Database
{
	public enum ConnectionError
	{
		None,
		DatabaseNotFound,
		ServerNotFound,
		UnableToOpenDatabase,
		ReadOnlyDatabase,
		Unknown
	}
}
