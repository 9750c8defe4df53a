/*
 * Base metadata for views over price or rest registers. It takes its name and view table from the
 * register, and subclasses call InitFields to copy the register's fields and index the dimensions.
 */
namespace Prisanix.Database.Metadata
{
    using System;
    using System.Collections.Generic;
    using Prisanix.Metadata;
    using Prisanix.Metadata.Fields;

    public class ViewRegisterMetadata : BaseMetadata
    {
        /// <summary>
        /// A register that is neither price nor rest is rejected with ArgumentException.
        /// </summary>
        public ViewRegisterMetadata(RegisterMetadata metadata) : base(metadata.ObjectName,
            metadata.LocalName, null, null, false, false, null, null)
        {
            if (!metadata.IsPrice && !metadata.IsRest)
            {
                throw new ArgumentException("metadata");
            }
            TableName = metadata.ViewTableName;
            RegisterMetadata = metadata;
        }

        public RegisterMetadata RegisterMetadata { get; }

        public IList<Field> DimensionFields { get; } = new List<Field>();

        public IList<Field> ResourceFields { get; } = new List<Field>();

        /// <summary>
        /// Dimension copies keep their settings and resource copies are made nullable. The tracking
        /// lists keep the original register fields, not the copies. The dimension columns get a
        /// clustered unique index.
        /// </summary>
        protected void InitFields()
        {
            List<string> Fs = new();
            foreach (Field f in RegisterMetadata.DimensionFields)
            {
                Field viewField = f.Copy(f.DbFieldName, f.FieldName);
                AddField(viewField);
                Fs.Add(viewField.DbFieldName);
                DimensionFields.Add(f);
            }

            foreach (Field f in RegisterMetadata.ResourceFields)
            {
                Field viewField = f.Copy(f.DbFieldName, f.FieldName);
                viewField.AllowNull = true;
                AddField(viewField);
                ResourceFields.Add(f);
            }
            AddIndex(new Database.Config.IndexInfo(Fs, true, true));
        }
    }
}
