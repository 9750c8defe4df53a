/*
 * One menu of an interface. Its kind is held in the Type parameter, and its entries are the
 * InterfaceMenuItem children.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Users
{
	[Serializable]
	public class InterfaceMenu : ParametrizedObject
	{
		/// <summary>
		/// Interface uses each value to find, or create, one menu of that kind.
		/// </summary>
		public enum MenuType
		{
			Operations = 0,
			Ribbon = 1,
			QuickAccess = 2,
			Mobile = 3
		}

		public MenuType Type
		{
			get
			{ 
				return GetParameter<MenuType>( "Type" ); 
			}
			set
			{
				SetParameter( value, "Type" );
			}
		}

		public IEnumerable<InterfaceMenuItem> Items => GetChildren<InterfaceMenuItem>();

		public InterfaceMenu() { }
		public InterfaceMenu(IDictionary<string, object> parameters) : base(parameters) { }
	}
}
