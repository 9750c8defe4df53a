/*
 * Object model of a receipt template loaded from resources: a root with cashier and client fields
 * and child lines, each value kept as a ParametrizedObject parameter.
 * PrintableDocumentTemplate.Generate walks these lines by concrete type to build a
 * PrintableDocument.
 */
using System.Collections.Generic;

using CellReport;
using Prisanix.Core;

namespace Prisanix.Devices
{
    public class PrintableDocumentStructure: ParametrizedObject
    {
        public string CashierName
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public string CashierInn
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public string ClientName
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public string ClientInn
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public string ClientAddress
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        /// <summary>
        /// Holds a parameter name, not a flag; Generate reads that parameter as a boolean to set
        /// IsElectronic, and leaves IsElectronic false when this is unset.
        /// </summary>
        public string Electronic
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public IEnumerable<Line> Lines => GetChildren<Line>();
    }

    public class Line : ParametrizedObject
    {
        public string Text
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        /// <summary>
        /// With ForFiscal set a line targets the fiscal device, with only ForNoFiscal the
        /// non-fiscal one, and with neither all devices.
        /// </summary>
        public bool ForNoFiscal
        {
            get => GetParameter<bool>();
            set => SetParameter(value);
        }

        public bool ForFiscal
        {
            get => GetParameter<bool>();
            set => SetParameter(value);
        }
    }

    /// <summary>
    /// Child lines are repeated once per row of the document table at TableIndex; Generate expands
    /// only separator and text children here.
    /// </summary>
    public class DocumentRepeatTableLines : Line
    {
        public int TableIndex
        {
            get => GetParameter<int>();
            set => SetParameter(value);
        }

        public IEnumerable<Line> Lines => GetChildren<Line>();
    }

    public class TextDocumentLineStructure : Line
    {
        public string FontStyle
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }

        public string Align
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }
    }

    public class SeparatorDocumentLineStructure : Line
    {
        /// <summary>
        /// Defaults the separator symbol to "*" when the template gives no Text, before base
        /// loading runs.
        /// </summary>
        protected override void OnLoad()
        {
            if (!HaveParam("Text"))
            {
                Text = "*";
            }

            base.OnLoad();
        }
    }

    public class RegistrationsDocumentLineStructure : Line
    {
        public string TextTemplate
        {
            get => GetParameter<string>();
            set => SetParameter(value);
        }
    }

    /// <summary>
    /// Parameterless markers giving the position where correction and payment lines queued through
    /// AddLine are inserted.
    /// </summary>
    public class CorrectionsDocumentLineStructure : Line { }

    public class PaymentsDocumentLineStructure : Line { }
}
