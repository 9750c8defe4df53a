using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Описание шага визарда
	/// </summary>
	[Serializable]
	[ParametrizedAlias("WizardStep")]
	public class WizardStep: ParametrizedObject
	{
		/// <summary>
		/// Имя шага
		/// </summary>
		public string Name
		{
			// Step name within the wizard.
			get { return GetParameter<string>("Name"); }
			set { SetParameter(value, "Name"); }
		}

		/// <summary>
		/// Имя формы сервиса визарда
		/// </summary>
		public string ServiceFormName
		{
			// Name of the service form shown for this step.
			get { return GetParameter<string>("ServiceFormName"); }
			set { SetParameter(value, "ServiceFormName"); }
		}
	}

	/// <summary>
	/// Описание визарда
	/// </summary>
	[Serializable]
	[ParametrizedAlias("Wizard")]
	public class WizardMetadata: ParametrizedObject
	{
		/// <summary>
		/// Id части
		/// </summary>
		public string Id
		{
			// Id of this part; DependOn in another part refers to it.
			get { return GetParameter<string>("Id"); }
			set { SetParameter(value, "Id"); }
		}

		/// <summary>
		/// Код БД
		/// </summary>
		public string DatabaseCode
		{
			// Code of the database the part applies to.
			get { return GetParameter<string>("DatabaseCode"); }
			set { SetParameter(value, "DatabaseCode"); }
		}

		/// <summary>
		/// Id части от которой зависит данная
		/// </summary>
		public string DependOn
		{
			// Holds the Id of the part this one depends on, so the parts form a chain by Id
			// strings.
			get { return GetParameter<string>("DependOn"); }
			set { SetParameter(value, "DependOn"); }
		}

		/// <summary>
		/// Имя визарда на клиенте, с него начинается работа запуска визарда
		/// </summary>
		public string Name
		{
			// Client-side wizard name where launching the wizard starts.
			get { return GetParameter<string>("Name"); }
			set { SetParameter(value, "Name"); }
		}

		/// <summary>
		/// Обязательный или не обязательный
		/// </summary>
		public bool Required
		{
			// Unset reads as false, so parts are optional by default.
			get { return GetParameter<bool>("Required"); }
			set { SetParameter(value, "Required"); }
		}
		
		/// <summary>
		/// Публикация файлов для обновления БД или поставки
		/// </summary>
		public bool ForDatabaseUpdate
		{
			// Chooses publishing files for a database update rather than for a delivery.
			get { return GetParameter<bool>("ForDatabaseUpdate"); }
			set { SetParameter(value, "ForDatabaseUpdate"); }
		}

		/// <summary>
		/// Adds nothing beyond the base loading.
		/// </summary>
		protected override void OnLoad()
		{
			base.OnLoad();
		}


		/// <summary>
		/// Шаги визарда
		/// </summary>
		public IEnumerable<WizardStep> Steps
		{
			// Steps in the order of the child objects.
			get { return GetChildren<WizardStep>(); }
		}
	}
}
