/*
 * Lets a handler subscribed to GetServerContext decide how server contexts are built;
 * CreateServerContext only forwards its arguments.
 */
using System;

namespace Prisanix
{
	[Serializable]
	public class WorkFolder
	{
		public WorkFolder() { }
		public string Path { get; set; }
		public bool Use { get; set; }
		public bool AfterModules { get; set; }
	}

	public static class KAppFactory
	{
		public delegate KAppContext GetServerContextHandler( string connString, WorkFolder[] workFolders, string name );

		public static event GetServerContextHandler GetServerContext;
		public static KAppContext CreateServerContext( string connString, WorkFolder[] workFolders, string name ) {
			// Returns null when nothing is subscribed, and with several subscribers returns the
			// last one's result.
			return GetServerContext?.Invoke( connString, workFolders, name );
		}
	}
}
