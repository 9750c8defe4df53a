using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prisanix.Core;
using Prisanix.Exchange;
using Prisanix.Objects;
using Prisanix.Params;
using Prisanix.Server.Database;
using Prisanix.Services;
using static Prisanix.Server.Services.DistributableDatabaseExchangeHelper;

namespace Prisanix.Server.Services
{
    /// <summary>
    /// The distributed-database exchange service that ServerServiceManager registers and the
    /// options screens and the desktop app's start/close chain call, with the settings saved in the
    /// options ("exchange" config). Every node has a folder of its CurrentName in the shared Folder:
    /// a node writes what changed since its last exchange as packets into every other node's folder,
    /// then imports the packets in its own, posting the document types the settings name. A packet
    /// that fails is moved to the node's "failed" folder.
    /// </summary>
    [Service]
    public class DistributableDatabaseService : BaseService, IDistributableDatabaseService
    {
        [ServiceMethod]
        public void CheckSchedule()
        {
            var settings = GetSettings();
            if (settings?.Enabled != true || settings.Schedule?.EveryMinutes != true)
                return;
            DateTime? last = AppContext.Repository.GetConstants().LastExchange;
            if (last == null || AppContext.NowDateTime >= last.Value.AddMinutes(settings.Schedule.Minutes))
                DoExchange();
        }

        [ServiceMethod]
        public void DoExchange()
        {
            var settings = GetSettings();
            if (settings?.Enabled != true)
                return;
            // What changes from now on goes with the next exchange; imported objects keep their
            // sender's LastUpdate, so they are not sent back.
            DateTime start = AppContext.NowDateTime;
            bool exported = Export(settings);
            if (ShouldUpdateLastExchange(exported, Import(settings)))
            {
                ConstantsObject constants = AppContext.Repository.GetConstants();
                constants.LastExchange = start;
                Save(constants);
            }
        }

        private bool Export(DistributeDatabaseMetadata settings)
        {
            try
            {
                DateTime since = AppContext.Repository.GetConstants().LastExchange ?? DateTime.MinValue;
                var objects = new List<BaseObject>();
                foreach (var meta in AppContext.Metadata.Dictionaries)
                    objects.AddRange(AppContext.Data.ExecuteToList($"SELECT * FROM {meta.TableName} WHERE {meta.LastUpdateField} > @Since", since)
                        .Select(r => new DictionaryObject(meta.ObjectName, AppContext.Name, r, false)));
                var common = AppContext.Metadata.CommonDocuments;
                foreach (var row in AppContext.Data.ExecuteToList($"SELECT {common.DocCodeField} FROM {common.TableName} WHERE {common.LastUpdateField} > @Since", since))
                {
                    DocumentObject doc = AppContext.Repository.GetDocument(row[common.DocCodeField].ToGuid());
                    objects.Add(doc);
                    if (doc.MetaData.AttachmentMetadata != null)
                        objects.AddRange(AppContext.Repository.GetAllAttachments(doc.MetaData.ObjectName, doc.Code) ?? new AttachmentObject[0]);
                }
                foreach (string peer in GetPeerNodeNames(settings.Folder, settings.CurrentName))
                    foreach (var batch in Chunk(objects, PacketObjectLimit))
                    {
                        var packet = new DataPacket(AppContext) { From = settings.CurrentName, Id = Guid.NewGuid() };
                        // A document brings the items it refers to; an attachment goes alone.
                        foreach (BaseObject obj in batch)
                            packet.AddObject(obj, obj is AttachmentObject ? 0 : 1, AppContext);
                        WritePacketFile(Path.Combine(settings.Folder, peer), packet.Id + ".json", packet.ToJson());
                    }
                return true;
            }
            catch (Exception e)
            {
                AppContext.Log.WriteError(e);
                return false;
            }
        }

        private bool Import(DistributeDatabaseMetadata settings)
        {
            bool success = true;
            string folder = Path.Combine(settings.Folder, settings.CurrentName);
            if (!Directory.Exists(folder))
                return true;
            foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(File.GetLastWriteTimeUtc))
            {
                try
                {
                    DataPacket packet = DataPacket.ParseJson(AppContext, File.ReadAllText(file));
                    using (new SkipLastUpdateScope())
                        foreach (BaseObject obj in packet.GetObjects())
                            ImportObject(obj, settings);
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    AppContext.Log.WriteError(e);
                    QuarantinePacketFile(file);
                    success = false;
                }
            }
            return success;
        }

        // An item or document is written when it is missing here or the packet's copy is newer.
        private void ImportObject(BaseObject obj, DistributeDatabaseMetadata settings)
        {
            if (obj is DictionaryObject dictionary)
            {
                var item = AppContext.Repository.GetDictionaryItem(dictionary.MetaData.ObjectName, dictionary.Code);
                if (item == null || item.LastUpdate.GetValueOrDefault() < dictionary.LastUpdate)
                    Save(new DictionaryObject(dictionary.MetaData.ObjectName, AppContext.Name, dictionary.GetRawData(), item == null));
            }
            if (obj is AttachmentObject attachment)
                Save(attachment);
            if (obj is DocumentObject document)
            {
                var current = AppContext.Repository.GetDocumentHeader(document.Code);
                if (current != null && current.LastUpdate.GetValueOrDefault() >= document.LastUpdate)
                    return;
                if (current?.Status == DocumentStatus.Registered)
                    AppContext.Repository.ProcessDocumentTo(AppContext.Repository.GetDocument(document.Code), DocumentStatus.Unregistered);
                // Register records are not exchanged: the document arrives unposted, and a posting
                // that its handlers cancel leaves it so (ProcessDocumentTo logs why).
                document.Status = DocumentStatus.Unregistered;
                Save(document);
                if (ShouldAutoPostDocument(settings, document.MetaData.ObjectName))
                    AppContext.Repository.ProcessDocumentTo(AppContext.Repository.GetDocument(document.Code), DocumentStatus.Registered);
            }
        }

        private void Save(BaseObject obj)
        {
            var result = AppContext.Repository.SaveChanges(obj);
            if (result.Canceled)
                throw new PrisanixException($"'{obj}'. {result.CancelReason}");
        }

        // As the options screens save and read it.
        private DistributeDatabaseMetadata GetSettings()
        {
            return AppContext.Repository.GetConfigs("exchange")?.FirstOrDefault() as DistributeDatabaseMetadata;
        }
    }
}
