/*
 * Declares the attributes that mark service classes and service methods and that describe
 * parameters, caching, events and parameter defaults. ServiceMethodParamMetadata copies its values
 * from ParamAttribute in its constructor, and ServiceMethodAttribute's flags match the settable
 * flags on ServiceMethodMetadata. Every attribute here is sealed, and those that set Inherited =
 * false are not inherited by derived classes or overriding members.
 */
using System;

namespace Prisanix.Services
{
    /// <summary>
    /// Описывает класс сервиса, используется для поиска и компиляции сервисов
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ServiceAttribute : Attribute
    {
        public ServiceAttribute(){}
        /// <summary>
        /// Chains to the parameterless constructor; either form leaves UseUserRestrictions false
        /// until it is set.
        /// </summary>
        public ServiceAttribute(String name) : this()
        {
            Name = name;
        }

        /// <summary>
        /// Название сервиса. На клиенте по нему можно вызывать сервисы
        /// </summary>
        public String Name { get; set; }
        
        /// <summary>
        /// Обработчики события Read + права построителя + ACL + Permissions = false
        /// </summary>
        public bool UseUserRestrictions { get; set; }
    }
    
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public sealed class ServiceMethodAttribute : Attribute
    {
        /// <summary>
        /// Название сервиса. На клиенте по нему можно вызывать сервисы
        /// </summary>
        public String Name { get; set; }
        public bool AllowRest { get; set; }
        public bool AllowPost{ get; set; }
        public bool AllowGet{ get; set; }
        public string ResultMimeType { get; set; }
        public bool AcceptFormParams { get; set; }
    }
    
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public sealed class CacheResultAttribute : Attribute
    {
        /// <summary>
        /// Builds the cache lifetime from hours, minutes and seconds; for example, (1, 30, 0) gives
        /// 90 minutes. The TimeSpan constructor throws ArgumentOutOfRangeException when the total
        /// is outside its range.
        /// </summary>
        public CacheResultAttribute(int hour, int minute, int seconds)
        {
            this.Time = new TimeSpan(hour, minute, seconds);
        }
        /// <summary>
        /// Время кэширования
        /// </summary>
        public TimeSpan Time { get; set; }
        
        /// <summary>
        /// Объекты, изменения которых сбрасывают кэш
        /// </summary>
        public string[] Dependencies { get; set; }
    }
    
    /// <summary>
    /// AllowMultiple lets one method carry several Param attributes, one for each parameter, and
    /// the attribute can also sit on a parameter itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = false, AllowMultiple = true)]
    public sealed class ParamAttribute : Attribute
    {
        public ParamAttribute(string name, Metadata.Fields.FieldTypeId type)
        {
            this.Name = name;
            this.Type = type;
            // MaxLength starts at 4096 and reaches StringField through ServiceMethodParamMetadata.
            // Precision and Scale stay 0 unless set.
            MaxLength = 4096;
        }

        public string Name{ get; set; }
        public Prisanix.Metadata.Fields.FieldTypeId Type { get; set; }
        public string ObjectName { get; set; }
        public object Default { get; set; }
        public string DefaultFromConstant { get; set; }
        public bool Required { get; set; }
        public bool IsResult { get; set; }
        public int MaxLength { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }
    }
    
    /// <summary>
    /// A method can declare several events by carrying one attribute for each.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public sealed class EventAttribute : Attribute
    {
        public EventAttribute(string name)
        {
            Name = name;
        }
        
        public String Name { get; private set; }
    }
    
    /// <summary>
    /// Each of the parameter-level attributes from here on holds a single value: an object name, a
    /// constant to take a default from, a DateForGenerate default, a required marker, or a decimal
    /// scale.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ObjectNameAttribute : Attribute
    {
            public ObjectNameAttribute(String name)
            {
                this.Name = name;
            }
    
            public String Name { get; set; }
    }
    
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class FromConstantAttribute : Attribute
    {
        public FromConstantAttribute(String name)
        {
            Name = name;
        }

        public String Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class DefaultDateAttribute : Attribute
    {
        /// <summary>
        /// DateForGenerate is the same type that CreateContext converts with DateHelper.GetDate for
        /// DateTime parameters.
        /// </summary>
        public DefaultDateAttribute(Prisanix.Core.DateForGenerate value)
        {
           DateDefault = value;
        }
        public Prisanix.Core.DateForGenerate DateDefault { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RequiredAttribute : Attribute
    {
        public RequiredAttribute(){}
    }
    
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ScaleAttribute : Attribute
    {
        public ScaleAttribute(Int32 scale)
        {
            this.Scale = scale;
        }

        public int Scale { get; }
    }
}
