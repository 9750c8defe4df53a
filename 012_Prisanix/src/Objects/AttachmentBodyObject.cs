/*
 * Wraps one data row of an attachment body and exposes its columns as typed properties. Each
 * property asks MetaData for a column name, then reads or writes the row through the base indexer.
 * The metadata is found lazily in the application context named by AppContext and then cached.
 */
using System;
using System.Linq;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;


namespace Prisanix.Objects
{
	[Serializable]
	/// <summary>
	/// Класс, содержащий код объекта AttachmentBodyObject, сгенерированный системой автоматически, по метаданным приложения.
	/// </summary>
	public class AttachmentBodyObject : BaseObject
	{
		#region Соpеменные опеpации над объектом

		/// <summary>
		/// Not serialized, so after deserialization it is null and the next GetMetadata call looks
		/// it up again.
		/// </summary>
		[NonSerialized]
		private AttachmentBodyMetadata _metadata;

		public AttachmentBodyObject(string objectName, string appContext, KDataRow data, bool isNew)
			:base(objectName, appContext, data, isNew)
		{
		}

		/// <summary>
		/// Возвращает модель объекта, принадлежащую данному контексту.
		/// </summary>
		public AttachmentBodyMetadata MetaData
		{
			get
			{
				return (AttachmentBodyMetadata)GetMetadata();
			}
		}
		
		/// <summary>
		/// Возвращает модель объекта, принадлежащую данному контексту.
		/// </summary>
		protected override BaseMetadata GetMetadata()
		{
			if (_metadata != null)
				return _metadata;
				
			// Takes the first metadata in the context with the same object name, or null when none
			// matches.
			BaseMetadata m = KApp.GetContext(this.AppContext).Metadata.All.FirstOrDefault(
				delegate(BaseMetadata meta) 
				{
					return meta.ObjectName == this.ObjectName;
				});


			// Only a dictionary or a document that carries attachment metadata gives a result.
			// Otherwise null is returned and nothing is cached, so the search repeats on every
			// access.
			if (m is DictionaryMetadata && ((DictionaryMetadata)m).AttachmentMetadata != null)
				_metadata = ((DictionaryMetadata)m).AttachmentMetadata.AttachmentBodyMetadata;

			if (m is DocumentMetadata && ((DocumentMetadata)m).AttachmentMetadata != null)
				_metadata = ((DocumentMetadata)m).AttachmentMetadata.AttachmentBodyMetadata;

			return _metadata;
		}

		#endregion

		#region Код объекта, генерируемый системой автоматически

		/// <summary>
		/// Код
		/// </summary>
		public new Guid Code
		{
			get { return (Guid)this[this.MetaData.CodeField];}
			set { this[this.MetaData.CodeField] = value; }
		}

		/// <summary>
		/// Владелец
		/// </summary>
		public Guid Owner
		{
			get { return (Guid)this[this.MetaData.OwnerField];}
			set { this[this.MetaData.OwnerField] = value; }
		}

		/// <summary>
		/// Дата
		/// </summary>
		public DateTime Date
		{
			get { return (DateTime)this[this.MetaData.DateField];}
			set { this[this.MetaData.DateField] = value; }
		}

		/// <summary>
		/// Тип
		/// </summary>
		public string Type
		{
			get { return (string)this[this.MetaData.TypeField];}
			set { this[this.MetaData.TypeField] = value; }
		}

		/// <summary>
		/// Данные
		/// </summary>
		public byte[] Body
		{
			get { return (byte[])this[this.MetaData.BodyField];}
			set { this[this.MetaData.BodyField] = value; }
		}

		#endregion

		public override string ToString()
		{
			return Date + " " + Code;
		}

		/// <summary>
		/// Hashes only Code, which agrees with Equals because equal objects always share a Code.
		/// </summary>
		public override int GetHashCode()
		{
			return Code.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			AttachmentBodyObject objFile = obj as AttachmentBodyObject;

			// Two bodies are equal when their metadata has the same object name and their Codes
			// match. Owner and Date are not compared.
			return objFile != null && objFile.MetaData.ObjectName == MetaData.ObjectName && objFile.Code == Code;
		}

	}

}
