using System;
using Prisanix.Core;
using System.Collections.Generic;

namespace Prisanix.UI
{
	/// <summary>
	/// Контрол для отображения журнала документов
	/// </summary>
	[Serializable]
	public class JournalControl: ControlMetadata
	{
		/// <summary>
		/// Общий или личный журнал
		/// </summary>
		public bool IsCommon
		{
			// Unset reads as false, which selects the personal journal.
			get { return GetParameter<bool>("IsCommon"); }
			set { SetParameter(value, "IsCommon"); }
		}

		/// <summary>
		/// Сервис для загрузки данных в журнал
		/// </summary>
		public string ServiceName
		{
			get { return GetParameter<string>("ServiceName"); }
			set { SetParameter(value, "ServiceName"); }
		}

		/// <summary>
		/// Метод для загрузки данных в журнал
		/// </summary>
		public string MethodName
		{
			get { return GetParameter<string>("MethodName"); }
			set { SetParameter(value, "MethodName"); }
		}

		/// <summary>
		/// Имя поля, значение которого задает цвет фона строки таблицы
		/// </summary>
		public string RowBackgroundColorField
		{
			get { return GetParameter<string>("RowBackgroundColorField"); }
			set { SetParameter(value, "RowBackgroundColorField"); }
		}

		/// <summary>
		/// Загружаемые колонки
		/// </summary>
		public IEnumerable<JournalField> Fields
		{
			// Columns and documents are the child objects of the control.
			get { return GetChildren<JournalField>(); }
		}

		/// <summary>
		/// Документы по которым собирается журнал
		/// </summary>
		public IEnumerable<JournalDocument> Documents
		{
			get { return GetChildren<JournalDocument>(); }
		}

		/// <summary>
		/// Data loading defaults to method "GetJournalData" of service "System" when either name is
		/// null or empty; each is defaulted on its own.
		/// </summary>
		protected override void OnLoad()
		{
			base.OnLoad();

			if (string.IsNullOrEmpty(ServiceName))
				ServiceName = "System";
			if (string.IsNullOrEmpty(MethodName))
				MethodName = "GetJournalData";
		}
	}
}
