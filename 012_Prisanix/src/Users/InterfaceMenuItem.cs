/*
 * Menu entry that can also act as a tab or group, since Items returns nested InterfaceMenuItem
 * children. Every field is stored as a named parameter.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Users
{
	/// <summary>
	/// Заменет MenuTab, MenuGroup, MenuItem из XML
	/// </summary>
	[Serializable]
	[ParametrizedAlias("MenuTab")]
	[ParametrizedAlias("MenuGroup")]
	[ParametrizedAlias("MenuItem")]
	public class InterfaceMenuItem : ParametrizedObject
	{
		/// <summary>
		/// On load, when the stored data has no IsLargeButton, it is set to true before base.OnLoad
		/// runs. Loaded items therefore default to large buttons, while a stored false is kept.
		/// </summary>
		protected override void OnLoad() {
			if( !HaveParam( "IsLargeButton" ) )
				IsLargeButton = true;

			base.OnLoad();
		}

		/// <summary>
		/// MobileInterfaceMenu sorts groups and their direct items by this value in descending
		/// order, and only when some value is non-zero.
		/// </summary>
		public int Priority
		{
			get
			{
				return GetParameter<int>( "Priority" );
			}
			set
			{
				SetParameter( value, "Priority" );
			}
		}

		/// <summary>
		/// MobileInterfaceMenu merges mobile groups whose displayed names match, and uses an empty
		/// name for the group that collects childless items.
		/// </summary>
		public string Name
		{
			get
			{
				return GetParameter<string>( "Name" );
			}
			set
			{
				SetParameter( value, "Name" );
			}
		}

		public string Description
		{
			get
			{
				return GetParameter<string>( "Description" );
			}
			set
			{
				SetParameter( value, "Description" );
			}
		}
		
		public string Link
		{
			get
			{
				return GetParameter<string>( "Link" );
			}
			set
			{
				SetParameter( value, "Link" );
			}
		}

		public string Object
		{
			get
			{
				return GetParameter<string>( "Object" );
			}
			set
			{
				SetParameter( value, "Object" );
			}
		}

		public string Form
		{
			get
			{
				return GetParameter<string>( "Form" );
			}
			set
			{
				SetParameter( value, "Form" );
			}
		}

		public string KeyTip
		{
			get
			{
				return GetParameter<string>( "KeyTip" );
			}
			set
			{
				SetParameter( value, "KeyTip" );
			}
		}

		public string Shortcut
		{
			get
			{
				return GetParameter<string>( "Shortcut" );
			}
			set
			{
				SetParameter( value, "Shortcut" );
			}
		}

		public bool IsLargeButton
		{
			get
			{
				return GetParameter<bool>( "IsLargeButton" );
			}
			set
			{
				SetParameter( value, "IsLargeButton" );
			}
		}

		public string Image
		{
			get
			{
				return GetParameter<string>( "Image" );
			}
			set
			{
				SetParameter( value, "Image" );
			}
		}

		public IEnumerable<InterfaceMenuItem> Items => GetChildren<InterfaceMenuItem>();

		public InterfaceMenuItem() { }
		public InterfaceMenuItem(IDictionary<string, object> parameters) : base(parameters) { }
	}
}
