using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Host
{
    /// <summary>
    /// A scheduled job of Host.setting: on its Quartz cron schedule <see cref="SimpleJob"/> calls the
    /// service method with the parameters given as children.
    /// </summary>
    [Serializable]
    public class JobSettings : ParametrizedObject
    {
        public string Name
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        /// <summary>Quartz cron expression (seconds first), e.g. "0 0/5 * * * ?".</summary>
        public string Cron
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public string ServiceName
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public string MethodName
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public IEnumerable<ServiceParameter> ServiceParameters => GetChildren<ServiceParameter>();
    }

    /// <summary>A value given to a parameter of the job's service method.</summary>
    [Serializable]
    public class ServiceParameter : ParametrizedObject
    {
        public string Name
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public string Value
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }
    }
}
