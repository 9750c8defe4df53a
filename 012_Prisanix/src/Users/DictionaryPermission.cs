/*
 * Permission on a dictionary object, with its rights kept as flags in the parameter named Type.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Users
{
	[Serializable]
	public class DictionaryPermission : PropertiesOwnerPermission
	{
		/// <summary>
		/// Типы прав пользователей в отношении объекта
		/// </summary>
		[Serializable]
		[Flags]
		public enum PermissionType
		{
			/// <summary>
			/// The values are powers of two so rights combine, for example Read | Edit | Delete =
			/// 11.
			/// </summary>
			None = 0,
			Read = 1,
			Edit = 2,
			Create = 4,
			Delete = 8,
			AddAttachments = 16,
			ReadAttachments = 32,
			DeleteAttachments = 64
		}

		public PermissionType Type
		{
			get
			{
				return GetParameter<PermissionType>("Type");
			}
			set
			{
				SetParameter( value, "Type" );
			}
		}

		public DictionaryPermission(IDictionary<string, object> parameters) : base(parameters) { }

		public DictionaryPermission( string objName, PermissionType type ): base( objName ) {
			Type = type;
		}
	}
}
