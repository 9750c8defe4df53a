/*
 * Describes one method parameter: its name, field type, target object name, default value or
 * default constant, required and result flags, and size settings. It can be built directly or from
 * a ParamAttribute. BaseService.CreateContext turns each instance into a typed field and seeds
 * that field's default.
 */
using Prisanix.Metadata.Fields;
using System;

namespace Prisanix.Services
{
    [Serializable]
    public class ServiceMethodParamMetadata
    {
        /// <summary>
        /// Passes the attribute's core values to the main constructor, then copies the size
        /// settings, so MaxLength carries the attribute's default of 4096 unless it was set.
        /// </summary>
        public ServiceMethodParamMetadata(ParamAttribute paramAttr) : 
            this(paramAttr.Name, paramAttr.Type, paramAttr.ObjectName, paramAttr.Default, paramAttr.DefaultFromConstant, paramAttr.Required, paramAttr.IsResult)
        {
            MaxLength = paramAttr.MaxLength;
            Precision = paramAttr.Precision;
            Scale = paramAttr.Scale;
        }
        
        public ServiceMethodParamMetadata(String name, FieldTypeId type, String objectName, object defaultValue, String defaultFromConstant, Boolean required, Boolean isResult)
        {
            this.Name = name;
            this.Type = type;
            this.ObjectName = objectName;
            this.Default = defaultValue;
            this.DefaultFromConstant = defaultFromConstant;
            this.Required = required;
            this.IsResult = isResult;
        }

        public String Name { get; private set; }
        public Prisanix.Metadata.Fields.FieldTypeId Type { get; private set; }
        public String ObjectName { get; private set; }
        public Object Default { get; private set; }
        public String DefaultFromConstant { get; private set; }
        public Boolean Required { get; private set; }
        public Boolean IsResult { get; private set; }
        /// <summary>
        /// Only these three stay publicly settable. StringField reads MaxLength, and DecimalField
        /// reads Precision and Scale.
        /// </summary>
        public Int32 MaxLength { get; set; }
        public Int32 Precision { get; set; }
        public Int32 Scale { get; set; }
    }
}
