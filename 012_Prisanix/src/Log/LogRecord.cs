/*
 * Copies one data row into a serializable log record, converting each named column through
 * DataConverter.
 */
using Prisanix.Core;
using Prisanix.Database;
using System;

namespace Prisanix.Log
{
	[Serializable]
	public class LogRecord
	{
		public Guid Id
		{
			get;
			set;
		}

		public DateTime DateTime
		{
			get;
			set;
		}

		public LogType Type
		{
			get;
			set;
		}

		public string ObjectCode
		{
			get;
			set;
		}

		public string ObjectName
		{
			get;
			set;
		}

		public string UserName
		{
			get;
			set;
		}

		public string ComputerName
		{
			get;
			set;
		}

		public string Source
		{
			get;
			set;
		}

		public string Message
		{
			get;
			set;
		}

		public string AdditionalData
		{
			get;
			set;
		}

		public LogRecord(KDataRow row)
		{
			Id = DataConverter.ToGuid(row["Id"]);
			DateTime = DataConverter.ToDateTime(row["DateTime"]);
			// The integer is cast without a check, so a number LogType does not define becomes an
			// undefined enum value rather than an error.
			Type = (LogType)DataConverter.ToInt32(row["Type"]);
			ObjectCode = DataConverter.ToString(row["ObjectCode"]);
			ObjectName = DataConverter.ToString(row["ObjectName"]);
			UserName = DataConverter.ToString(row["UserName"]);
			ComputerName = DataConverter.ToString(row["ComputerName"]);
			// Source is filled from the SourceName column, not from a column named Source.
			Source = DataConverter.ToString(row["SourceName"]);
			Message = DataConverter.ToString(row["Message"]);
			AdditionalData = DataConverter.ToString(row["AdditionalData"]);
		}
	}
}
