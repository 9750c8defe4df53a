/*
 * Per-document permission whose flags, future-date switch and edit period live in named
 * parameters, with table-part permissions held as child objects. IsEmpty and GetTypeName build on
 * those values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Objects;

namespace Prisanix.Users
{
	[Serializable]
	public class DocumentPermission : PropertiesOwnerPermission
	{
		/// <summary>
		/// Типы прав пользователей в отношении объекта
		/// </summary>
		[Serializable]
		[Flags]
		public enum PermissionType
		{
			/// <summary>
			/// The values are powers of two so rights can be combined, for example Read |
			/// Registration = 17.
			/// </summary>
			None = 0,
			Read = 1,
			Edit = 2,
			Create = 4,
			Delete = 8,
			Registration = 16,
			UnRegistration = 32,

			AddAttachments = 64,
			ReadAttachments = 128,
			DeleteAttachments = 256
		}

		public PermissionType Type
		{
			get
			{
				return GetParameter<PermissionType>( "Type" );
			}
			set
			{
				SetParameter( value, "Type" );
			}
		}

		// разрешить ввод документов с датой в будущем
		public bool AllowFutureDate
		{
			get
			{
				return GetParameter<bool>( "AllowFutureDate" );
			}
			set
			{
				SetParameter( value, "AllowFutureDate" );
			}
		}

		// табличные части (скрытые колонки)
		public IEnumerable<DocTablePermission> Tables => GetChildren<DocTablePermission>();

		// Возможность редактирования только последние дни
		public int DocEditPeriod
		{
			get { return GetParameter<int>( "DocEditPeriod" ); }
			set { SetParameter( value, "DocEditPeriod" ); }
		}

		/// <summary>
		/// True only when DocEditPeriod is stored and above zero, so a missing value and a value of
		/// 0 or less both make this false.
		/// </summary>
		public bool HasDocEditPeriod {
			get {
				return HaveParam( "DocEditPeriod" ) && GetParam<int>( "DocEditPeriod" ) > 0;
			}
		}

		public DocumentPermission(IDictionary<string, object> parameters) : base(parameters) { }

		public DocumentPermission(string objName, PermissionType type ): base( objName ) {
			Type = type;
		}

		/// <summary>
		/// Empty only if the base permission is empty and there are no table-part children.
		/// </summary>
		public override bool IsEmpty() {
			return base.IsEmpty() && !Tables.Any();
		}

		/// <summary>
		/// Matches single flags only: a combined value such as Read | Edit (3), or None, falls to
		/// default and returns null.
		/// </summary>
		public static string GetTypeName(PermissionType type) {
			switch( type ) {
				case PermissionType.Read:
					return "Чтение";
				case PermissionType.Edit:
					return "Изменение";
				case PermissionType.Create:
					return "Создание";
				case PermissionType.Delete:
					return "Удаление";
				case PermissionType.Registration:
					return "Проведение";
				case PermissionType.UnRegistration:
					return "Распроведение";
				case PermissionType.AddAttachments:
					return "Добавление вложений";
				case PermissionType.ReadAttachments:
					return "Чтение вложений";
				case PermissionType.DeleteAttachments:
					return "Удаление вложений";
				default:
					return null;
			}
		}
	}
}
