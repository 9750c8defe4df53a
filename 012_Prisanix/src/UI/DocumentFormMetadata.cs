/*
 * Describes a document form: DocumentName is a stored parameter, while the EnterOn event
 * descriptions and print forms are read from the form's child objects of those two types.
 */
using System;
using System.Collections.Generic;

using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Документ
	/// </summary>
	[Serializable]
	[ParametrizedAlias("DocumentForm")]
	public class DocumentFormMetadata: FormMetadata
	{
		/// <summary>
		/// Имя документа
		/// </summary>
		public string DocumentName
		{
			get { return GetParameter<string>("DocumentName"); }
			set { SetParameter(value, "DocumentName"); }
		}

		public IEnumerable<EnterOnMetadata> EnterOnDocuments
		{
			get { return GetChildren<EnterOnMetadata>(); }
		}

		public IEnumerable<PrintFormMetadata> PrintForms
		{
			get { return GetChildren<PrintFormMetadata>(); }
		}

	}
}
