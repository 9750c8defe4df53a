/*
 * Picks the interfaces the current user may see, working on the DeepClone results of
 * Users.Interfaces rather than on the stored entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Log;

namespace Prisanix.Users
{
	public static class InterfaceAssignment
	{
		public static List<Interface> GetForCurrentUser() {
			if( KApp.Context?.Users == null )
				return new List<Interface>();

			var cu = KApp.Context.Users.CurrentUser;

			if( cu == null )
				return new List<Interface>();

			var allUserInterfaces =
				KApp.Context.Users.Interfaces.Select(
					i => (Interface)i.DeepClone() )
					.ToList();

			// Admins get only the interfaces flagged ForAdmin, in stored order, and their role
			// list is not consulted.
			if( cu.IsAdmin() ) {
				return allUserInterfaces
					.Where(x => x.ForAdmin)
					.ToList();
			}

			// В Role.Interfaces содержится упорядоченный по полю Order список кодов
			var interfaceCodes = cu.Role.Interfaces.OrderBy( ri => ri.Order ).Select( ri => ri.Code ).ToList();
			// Interfaces whose code is not in the role's list are dropped, and the rest follow
			// list position. For example, codes B (Order 1) then A (Order 2) put B's interface
			// before A's.
			return allUserInterfaces.Where( i => interfaceCodes.Contains( i.Code ) ).OrderBy( i => interfaceCodes.IndexOf( i.Code ) ).ToList();
		}
	}
}
