/*
 * Reads and writes attachments stored as one header row plus any number of body rows, all through
 * the context's data access object. CreateAttachment builds an unsaved object in memory with field
 * defaults and a new Guid code. The load methods find header rows by code or by owner value and
 * fetch their bodies by the body table's owner field, newest first. SaveAttachment and the delete
 * methods each run inside one transaction, rolling back and rethrowing on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Metadata.Fields;
using Prisanix.Database;
using SqlQuery = Prisanix.Database.Helper.SqlQuery;

namespace App.Attachments
{
    /// <summary>
    /// 提供附件的创建、加载、保存和删除服务。
    /// </summary>
    internal class AttachmentService
    {
        /// <summary>
        /// Backing field for AppContext; only the constructor assigns it, because the property
        /// setter is private.
        /// </summary>
        private KAppContext context;

        /// <summary>
        /// 使用指定的应用程序上下文初始化附件服务。
        /// </summary>
        /// <param name="context">应用程序上下文。</param>
        public AttachmentService(KAppContext context)
        {
            this.AppContext = context;
        }

        /// <summary>
        /// 获取附件服务所使用的应用程序上下文。
        /// </summary>
        public KAppContext AppContext
        {
            get { return this.context; }
            private set { this.context = value; }
        }

        /// <summary>
        /// 为一个新的附件实例创建对象。
        /// </summary>
        /// <param name="metadata">用于创建附件实例的附件元数据。</param>
        /// <returns>所创建的附件实例。</returns>
        public AttachmentObject CreateAttachment(AttachmentMetadata metadata)
        {
            // The row has one slot per metadata field, and each field writes its own default into
            // it.
            KDataRow account = new KDataRow(metadata.Fields.Count());
            foreach (Field field in metadata.Fields)
            {
                field.SetDefault(account);
            }

            // Runs after the defaults, so this fresh Guid replaces any default the code field
            // received.
            account[metadata.CodeField] = Guid.NewGuid();

            // Starts with an empty body array, and passes true where every load method passes
            // false.
            return new AttachmentObject(metadata.ObjectName, this.context.Name, account, new KDataRow[] { }, true);
        }

        /// <summary>
        /// 加载指定元数据且主键为指定值的附件信息。
        /// </summary>
        /// <param name="metadata">附件元数据。</param>
        /// <param name="code">附件信息的主键。</param>
        /// <returns>如果附件信息不存在则返回值为空否则返回加载的附件对象。</returns>
        public AttachmentObject LoadAttachment(AttachmentMetadata metadata, Guid code)
        {
            using (new InternScope())
            {
                // Load Header
                SqlQuery query = Helper.GenerateSelectSql(metadata.TableName, metadata.CodeField, code);
                // Header lookup on the code field via the helper's parameterised query.
                KDataRow accountRow = this.context.Data.ExecuteToOne(query.Sql, query.Parameters);

                // No matching header gives null, and the body query is then not run.
                if (accountRow == null) return null;

                // LoadBodies
                string loadDeliverySql = "SELECT * FROM [dbo].[" + metadata.AttachmentBodyMetadata.TableName + "] WHERE [" + metadata.AttachmentBodyMetadata.OwnerField + "] = @P0 ORDER BY [" + metadata.AttachmentBodyMetadata.DateField + "] DESC;";

                // Every column of each body row whose owner field equals the header code, ordered
                // by the date field descending; @P0 is bound to code.
                IList<KDataRow> deliveryAddressRows = this.context.Data.ExecuteToList(loadDeliverySql, code);

                return new AttachmentObject(metadata.ObjectName, this.context.Name, accountRow, deliveryAddressRows, false);
            }
        }

        /// <summary>
        /// 加载指定元数据且在所有者字段上拥有指定值的附件数据集合。
        /// </summary>
        /// <typeparam name="T">字段数据类型。</typeparam>
        /// <param name="metadata">附件元数据实例。</param>
        /// <param name="code">字段值的内容。</param>
        /// <returns>返回所有的附件信息。</returns>
        public AttachmentObject[] LoadAttachments<T>(AttachmentMetadata metadata, T code)
        {
            List<AttachmentObject> accountObjs = new List<AttachmentObject>();
            using (new InternScope())
            {
                // Matches headers on the owner field rather than the code field, so one call can
                // return several attachments; T lets the owner value be of any type.
                SqlQuery query = Helper.GenerateSelectSql(metadata.TableName, metadata.OwnerField, code);
                IList<KDataRow> accountRows = this.context.Data.ExecuteToList(query.Sql, query.Parameters);
                // Column list for bulk loading: every body field except the one matching BodyField
                // under LikeIs, so body content is left out of these rows.
                string[] addressField = metadata.AttachmentBodyMetadata.Fields.Where(f => !f.LikeIs(metadata.AttachmentBodyMetadata.BodyField)).Select(f => f.DbFieldName).ToArray();
                string address = String.Join(",", addressField);

                // One body query per header row; if no header matches, the loop is skipped and an
                // empty array is returned.
                foreach (var accountRow in accountRows)
                {
                    string loadDeliverySql = "Select " + address + " From [dbo].[" + metadata.AttachmentBodyMetadata.TableName + "] WHERE [" + metadata.AttachmentBodyMetadata.OwnerField + "] = @P0 ORDER BY [" + metadata.AttachmentBodyMetadata.DateField + "] DESC;";
                    // The owner value for each body query is that header's own code field value.
                    IList<KDataRow> deliveryAddressRows = this.context.Data.ExecuteToList(loadDeliverySql, accountRow[metadata.CodeField]);
                    accountObjs.Add(new AttachmentObject(metadata.ObjectName, this.context.Name, accountRow, deliveryAddressRows, false));
                }
            }

            return accountObjs.ToArray();
        }

        /// <summary>
        /// 加载主键为指定值的附件内容。
        /// </summary>
        /// <param name="metadata">附件元数据。</param>
        /// <param name="code">附件内容的主键。</param>
        /// <returns>返回加载的附件内容对象。</returns>
        public AttachmentBodyObject LoadAttachmentBody(AttachmentMetadata metadata, Guid code)
        {
            using (new InternScope())
            {
                string sql = "SELECT * FROM [dbo].[" + metadata.AttachmentBodyMetadata.TableName + "] WHERE [" + metadata.AttachmentBodyMetadata.CodeField + "] =@P0;";

                // Single body row looked up by the body table's code field, selecting all columns
                // including the body content that LoadAttachments omits.
                KDataRow attachmentRow = this.context.Data.ExecuteToOne(sql, code);

                return new AttachmentBodyObject(metadata.ObjectName, this.context.Name, attachmentRow, false);
            }
        }

        /// <summary>
        /// 保存指定的附件及附件内容。
        /// </summary>
        /// <param name="accountObj">待保存的附件实例。</param>
        public void SaveAttachment(AttachmentObject accountObj)
        {
            // When neither the header nor any body reports changes, the method returns without
            // opening a transaction or touching the database.
            if (((BaseObject)accountObj).HaveChanges() || accountObj.Bodies.Any(b => b.HaveChanges()))
            {
                try
                {
                    this.context.Data.BeginTransaction();

                    KDataRow accountData = accountObj.GetRawData();
                    // Hints for the header table's binary fields: each one names the parameter "@"
                    // plus the column name and gives its system type and maximum length.
                    ParameterHint[] parameterHints = accountObj.MetaData.Fields.Where(f => f.TypeId == FieldTypeId.Binary).Select(f => (BinaryField)f).Select(f => new ParameterHint() { Parameter = "@" + f.DbFieldName, Type = f.SystemType, Length = f.MaxLength }).ToArray();

                    try
                    {
                        this.context.Data.UseHints(parameterHints);
                        // The header is written only if it changed, but the body loop below still
                        // runs when only bodies changed.
                        if (((BaseObject)accountObj).HaveChanges())
                        {
                            SqlQuery query = Helper.GenerateUpdateSql(accountData, accountObj.MetaData.TableName, accountObj.MetaData.CodeField, accountObj.Code);
                            // Update first by code, and insert only when the update affects zero
                            // rows; for example, an object from CreateAttachment has no row yet,
                            // so its update returns 0 and the insert follows.
                            if (this.context.Data.Execute(query.Sql, query.Parameters) == 0)
                            {
                                query = Helper.GenerateInsertSql(accountData, accountObj.MetaData.TableName);
                                this.context.Data.Execute(query.Sql, query.Parameters);
                            }

                        }

                        // The header hints are replaced by those for the body table's binary
                        // fields before any body is written.
                        parameterHints = accountObj.MetaData.AttachmentBodyMetadata.Fields.Where(f => f.TypeId == FieldTypeId.Binary).Select(f => (BinaryField)f).Select(f => new ParameterHint() { Parameter = "@" + f.DbFieldName, Type = f.SystemType, Length = f.MaxLength }).ToArray();
                        this.context.Data.UseHints(parameterHints);

                        // Only changed bodies are written, each with the same update-then-insert
                        // step as the header.
                        foreach (AttachmentBodyObject bodyObj in accountObj.Bodies.Where(b => b.HaveChanges()))
                        {
                            SqlQuery query = Helper.GenerateUpdateSql(((PropertyObject)bodyObj).GetRawData(), bodyObj.MetaData.TableName, bodyObj.MetaData.CodeField, bodyObj.Code);
                            if (this.context.Data.Execute(query.Sql, query.Parameters) == 0)
                            {
                                query = Helper.GenerateInsertSql(((PropertyObject)bodyObj).GetRawData(), bodyObj.MetaData.TableName);
                                this.context.Data.Execute(query.Sql, query.Parameters);
                            }
                        }

                        // Changes are accepted only after every statement has succeeded, so an
                        // exception leaves the objects still marked as changed; all bodies are
                        // accepted, including unchanged ones.
                        accountObj.AcceptChanges();
                        foreach (AttachmentBodyObject bodyObj in accountObj.Bodies)
                        {
                            bodyObj.AcceptChanges();
                        }
                    }
                    finally
                    {
                        // Hints are cleared whether or not the writes succeed, and before the
                        // commit or rollback runs.
                        this.context.Data.ClearHints();
                    }

                    this.context.Data.CommitTransaction();
                }
                catch (Exception)
                {
                    // The bare throw keeps the original exception and its stack trace after the
                    // rollback.
                    this.context.Data.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// 删除指定的附件。
        /// </summary>
        /// <param name="accountObj">待删除的附件实例。</param>
        public void DeleteAttachment(AttachmentObject accountObj)
        {
            try
            {
                this.context.Data.BeginTransaction();

                AttachmentMetadata metadata = accountObj.MetaData;
                //附件内容
                SqlQuery deliveryAddrDeleteSql = Helper.GenerateDeleteSql(metadata.AttachmentBodyMetadata.TableName, new string[] { metadata.AttachmentBodyMetadata.OwnerField }, new object[] { accountObj.Code });
                // Body rows whose owner field equals the attachment code are deleted first, so
                // they go in the same transaction as the header row removed next.
                this.context.Data.Execute(deliveryAddrDeleteSql.Sql, deliveryAddrDeleteSql.Parameters);

                //附件信息
                deliveryAddrDeleteSql = Helper.GenerateDeleteSql(metadata.TableName, new string[] { metadata.CodeField }, new object[] { accountObj.Code });
                // The header row is then deleted by its code field.
                this.context.Data.Execute(deliveryAddrDeleteSql.Sql, deliveryAddrDeleteSql.Parameters);

                this.context.Data.CommitTransaction();
            }
            catch (Exception)
            {
                this.context.Data.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// 删除指定的附件内容。
        /// </summary>
        /// <param name="attachmentBodyObject">待删除的附件内容实例。</param>
        public void DeleteAttachmentBody(AttachmentBodyObject attachmentBodyObject)
        {
            try
            {
                this.context.Data.BeginTransaction();

                AttachmentBodyMetadata metadata = attachmentBodyObject.MetaData;
                //附件内容
                SqlQuery deliveryAddrDeleteSql = Helper.GenerateDeleteSql(metadata.TableName, new string[] { metadata.CodeField }, new object[] { attachmentBodyObject.Code });
                // Deletes one body row by its own code field and leaves its header row and the
                // other bodies in place.
                this.context.Data.Execute(deliveryAddrDeleteSql.Sql, deliveryAddrDeleteSql.Parameters);

                this.context.Data.CommitTransaction();
            }
            catch (Exception)
            {
                this.context.Data.RollbackTransaction();
                throw;
            }
        }
    }
}
