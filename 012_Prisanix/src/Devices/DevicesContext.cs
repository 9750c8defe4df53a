/*
 * Holds the devices known for an operation and the documents sent to them. Documents queued
 * through PrintDocument stay apart from those recorded as printed.
 * DeviceManager.ProcessPrintableDocuments reads Documents and prints each PrintableDocument it
 * finds there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Prisanix.Devices
{
	[Serializable]
	public class DevicesContext
	{
		private readonly List<Device> _devices;

		private readonly List<PrintableDocument> _documents = new List<PrintableDocument>();

		private readonly List<PrintableDocument> _printedDocuments = new List<PrintableDocument>();

		public DevicesContext(IEnumerable<Device> devices)
		{
			// A null device list throws at construction, so HavePrintableDevice never meets a null
			// list.
			_devices = devices?.ToList() ?? throw new ArgumentException("devices");
		}

		public IEnumerable<DeviceDocument> Documents => _documents;

		public IEnumerable<DeviceDocument> PrintedDocuments => _printedDocuments;

		public bool HavePrintableDevice()
		{
			return _devices.Any(d => d is PrintableDevice);
		}

		/// <summary>
		/// Only queues the document; no device is called here.
		/// </summary>
		public void PrintDocument(PrintableDocument document)
		{
			_documents.Add(document);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void AddPrintedDocument(PrintableDocument document)
		{
			_printedDocuments.Add(document);
		}
	}
}
