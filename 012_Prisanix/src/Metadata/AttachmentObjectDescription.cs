/*
 * Describes an attachment object whose parameters carry a maximum size in bytes, with a default
 * applied when none is supplied.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Metadata
{
    [Serializable]
    public class AttachmentObjectDescription : ObjectDescription
    {
        public AttachmentObjectDescription() : this(new Dictionary<string, object>()) { }

        public AttachmentObjectDescription(IDictionary<string, object> parameters) : base(parameters)
        {
            // Applied only when the parameter is absent, so an explicit value, even 0, is kept.
            if (!HaveParam("MaxLength"))
                MaxLength = 1048576;
        }

        /// <summary>
        /// максимальный размер вложения в байтах
        /// </summary>
        public int MaxLength
        {
            get { return GetParameter<int>("MaxLength"); }
            set { SetParameter(value, "MaxLength"); }
        }
    }
}
