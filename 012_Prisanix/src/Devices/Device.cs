/*
 * Describes devices, their parameter-backed configuration and the lines of a document sent to a
 * device, with every type marked serializable. DeviceConfig keeps no fields of its own and reads
 * and writes its values through the parameter dictionary of its base class.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;
using System.Collections.Generic;

namespace Prisanix.Devices
{
    [Serializable]
    public class Device
    {
        public string Id { get; set; }
        public string Type { get; set; }
    }

    [Serializable]
    public class PrintableDevice : Device
    {
    }

    [Serializable]
    public class DeviceConfig : ParametrizedObject
    {
        public DeviceConfig(Dictionary<string, object> parameters) : base(parameters)
        {
        }

        /// <summary>
        /// Stored in the base parameter dictionary under the key "Type" and read back through
        /// GetParam&lt;DeviceType&gt;, so it shares storage with any other code that uses that key.
        /// </summary>
        public DeviceType Type
        {
            get
            {
                return this.GetParam<DeviceType>("Type");
            }
            set
            {
                SetParam("Type", value);
            }
        }

        public string Id
        {
            get
            {
                return this.GetParam<string>("Id");
            }
            set
            {
                SetParam("Id", value);
            }
        }
    }

    [Serializable]
    [ParametrizedAlias("DeviceConfigForm")]
    public class DeviceConfigFormMetadata : FormMetadata
    {
    }

    [Serializable]
    public class DeviceDocument
    {
    }

    [Serializable]
    public class DeviceDocumentLine
    {
        public TargetDeviceType TargetDevice { get; set; }
    }

    [Serializable]
    public class TextDocumentLine : DeviceDocumentLine
    {
        /// <summary>
        /// New lines start left-aligned in the regular style, so only the text has to be supplied.
        /// </summary>
        public TextDocumentLine(string text)
        {
            Text = text;
            Align = Align.Left;
            Style = FontStyle.Regular;
        }

        public string Text { get; set; }
        public Align Align { get; set; }
        public FontStyle Style { get; set; }

        /// <summary>
        /// For the text "Total" with the defaults this gives "Txt Total // Left Regular".
        /// </summary>
        public override string ToString()
        {
            return $"Txt {Text} // {Align} {Style}";
        }
    }
}
