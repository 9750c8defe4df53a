using System;
using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Описание скрипта, который формирует модель для отчета (построенного по шаблону)
	/// </summary>
	[Serializable]
	[ParametrizedAlias("ReportScript")]
	public class ReportScriptMetadata: ParametrizedObject
	{
		/// <summary>
		/// Параметр для задания пути к JS-файлу, в котором описан метод для формирования модели отчета
		/// </summary>
		public string File
		{
			// Path to the JS file that defines the method building the report model.
			get { return GetParameter<string>("File"); }
			set { SetParameter(value, "File"); }
		}

		/// <summary>
		/// Параметр для задания метода формирующего модель отчета
		/// </summary>
		public string Method
		{
			// Method in that file to call for the model.
			get { return GetParameter<string>("Method"); }
			set { SetParameter(value, "Method"); }
		}

		/// <summary>
		/// Параметр для задания скрипта формирующего модель отчета
		/// </summary>
		public string Script
		{
			// Inline script text that builds the report model.
			get { return GetParameter<string>("Script"); }
			set { SetParameter(value, "Script"); }
		}

	}
}
