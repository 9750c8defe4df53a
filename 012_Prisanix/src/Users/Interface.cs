/*
 * User interface definition whose code, name, auto-start link and admin flag are stored as
 * parameters. Its four menus are child InterfaceMenu objects, each found by MenuType.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Objects;

namespace Prisanix.Users
{
	[Serializable]
	public class Interface : ParametrizedObject
	{
		public string Code
		{
			get
			{
				return GetParameter<string>("Code");
			}
			set
			{
				SetParameter(value, "Code");
			}
		}

		public string Name
		{
			get
			{
				return GetParameter<string>("Name");
			}
			set
			{
				SetParameter(value, "Name");
			}
		}

		public string AutoStartLink
		{
			get
			{
				return GetParameter<string>("AutoStartLink");
			}
			set
			{
				SetParameter(value, "AutoStartLink");
			}
		}

		public bool ForAdmin
		{
			get
			{
				return GetParameter<bool>("ForAdmin");
			}
			set
			{
				SetParameter(value, "ForAdmin");
			}
		}

		/// <summary>
		/// A plain property, not kept among the parameters like the other values.
		/// </summary>
		public bool Locked { get; set; }

		/// <summary>
		/// Reading this getter adds an empty Operations menu to ChildObjects when none exists, so a
		/// get can change the object. If several Operations menus exist, the first one wins.
		/// </summary>
		public InterfaceMenu Operations
		{
			get
			{
				var i = this.GetChildren<InterfaceMenu>().FirstOrDefault( x => x.Type == InterfaceMenu.MenuType.Operations );
				if( i == null ) {
					i = new InterfaceMenu() { Type = InterfaceMenu.MenuType.Operations };
					ChildObjects.Add( i );
				}

				return i;
			}
		}

		/// <summary>
		/// Same lookup and lazy creation as Operations, for the Ribbon menu.
		/// </summary>
		public InterfaceMenu Ribbon
		{
			get
			{
				var i = this.GetChildren<InterfaceMenu>().FirstOrDefault( x => x.Type == InterfaceMenu.MenuType.Ribbon );
				if( i == null ) {
					i = new InterfaceMenu() { Type = InterfaceMenu.MenuType.Ribbon };
					ChildObjects.Add( i );
				}

				return i;
			}
		}

		/// <summary>
		/// Same lookup and lazy creation, for QuickAccess.
		/// </summary>
		public InterfaceMenu QuickAccess
		{
			get
			{
				var i = this.GetChildren<InterfaceMenu>().FirstOrDefault( x => x.Type == InterfaceMenu.MenuType.QuickAccess );
				if( i == null ) {
					i = new InterfaceMenu() { Type = InterfaceMenu.MenuType.QuickAccess };
					ChildObjects.Add( i );
				}

				return i;
			}
		}

		/// <summary>
		/// Same for Mobile. MobileInterfaceMenu reads this getter, so it can add an empty Mobile
		/// menu to each interface it visits.
		/// </summary>
		public InterfaceMenu Mobile
		{
			get
			{
				var i = this.GetChildren<InterfaceMenu>().FirstOrDefault( x => x.Type == InterfaceMenu.MenuType.Mobile );
				if( i == null ) {
					i = new InterfaceMenu() { Type = InterfaceMenu.MenuType.Mobile };
					ChildObjects.Add( i );
				}

				return i;
			}
		}

		public Interface() { }
		public Interface(IDictionary<string, object> parameters) : base(parameters) { }
	}
}
