/*
 * Turns a named receipt template into a PrintableDocument for one DocumentObject. Generate loads
 * the PrintableDocumentStructure resource, fills header fields and text lines through FormatText,
 * expands table rows, and splices in the registration, correction and payment lines that callers
 * queued through AddLine beforehand. FormatText fills [Name] placeholders first and mustache
 * {{...}} placeholders second. Both kinds are resolved by GetFormattedParamValueByName from the
 * document, the constants or the extra properties.
 */
using System;
using System.Collections.Generic;

using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using CellReport;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI;

using Mustache;

using Newtonsoft.Json;

namespace Prisanix.Devices
{
    public class PrintableDocumentTemplate
    {
        /// <summary>
        /// Name and format string of one mustache placeholder, captured while the template compiles
        /// so the key lookup can apply the format later.
        /// </summary>
        protected class FormatParameter
        {
            public string Name { get; set; }

            public string Format { get; set; }
        }

        private string _template;

        private KAppContext _context;

        private DocumentObject _document;

        /// <summary>
        /// Lines queued by AddLine, each with the object used to format a registration's text;
        /// Generate reads them but nothing here removes them.
        /// </summary>
        private readonly List<(DeviceDocumentLine, PropertyObject)> _lines = new();

        public IEnumerable<DeviceDocumentLine> Lines => _lines.Select(l => l.Item1);

        public PrintableDocumentTemplate(string template, KAppContext context, DocumentObject document)
        {
            _template = template;
            _context = context;
            _document = document;
        }

        public void AddLine(DeviceDocumentLine line, PropertyObject formatObject) => _lines.Add((line, formatObject));

        /// <summary>
        /// Only registration, correction and payment lines queued before this call appear in the
        /// result. They are added in queue order at the position of their marker line, and a
        /// template with no such marker leaves them out.
        /// </summary>
        public PrintableDocument Generate(DocumentType type, IDictionary<string, object> addProperties = null)
        {
            // Only the first structure found for the template name is used; finding none throws
            // ApplicationException.
            var documentStructure = ParametrizedObject.LoadFromResources<PrintableDocumentStructure>(_context, _template).FirstOrDefault();
            if (documentStructure == null)
            {
                throw new ApplicationException("Template " + _template + " not found.");
            }

            var printableDocument = new PrintableDocument(type)
            {
                CashierName = FormatText(documentStructure.CashierName, _document, addProperties),
                CashierInn = FormatText(documentStructure.CashierInn, _document, addProperties),
                ClientName = FormatText(documentStructure.ClientName, _document, addProperties),
                ClientInn = FormatText(documentStructure.ClientInn, _document, addProperties),
                ClientAddress = FormatText(documentStructure.ClientAddress, _document, addProperties),
                IsElectronic = documentStructure.Electronic != null && GetBooleanParamValueByName(documentStructure.Electronic, _document, addProperties)
            };

            var lines = new List<DeviceDocumentLine>();
            foreach (var line in documentStructure.Lines)
            {
                switch (line)
                {
                    case SeparatorDocumentLineStructure separatorLine:
                        // The symbol is the first character of Text, which the separator's load
                        // step defaults to "*"; an empty Text yields '\0'.
                        lines.Add(new SeparatorDocumentLine() { Symbol = separatorLine.Text.FirstOrDefault(), TargetDevice = GetTarget(separatorLine) });
                        break;
                    case TextDocumentLineStructure textLine:
                        lines.Add(new TextDocumentLine(FormatText(textLine.Text, _document, addProperties)) { TargetDevice = GetTarget(textLine), Align = GetAlign(textLine), Style = GetFontStyle(textLine) });
                        break;
                    case DocumentRepeatTableLines repeatLines:
                        // Every row read from the table at TableIndex emits the whole child list
                        // again, so two rows with a separator child and a text child give four
                        // lines.
                        var tableIterator = _document.Tables[repeatLines.TableIndex].CreateIterator();
                        while (tableIterator.Read())
                        {
                            foreach (var repeatLinesChild in repeatLines.Lines)
                            {
                                switch (repeatLinesChild)
                                {
                                    case SeparatorDocumentLineStructure separatorLine:
                                        lines.Add(new SeparatorDocumentLine() { Symbol = separatorLine.Text.FirstOrDefault(), TargetDevice = GetTarget(separatorLine) });
                                        break;
                                    case TextDocumentLineStructure textLine:
                                        // Row text is formatted against the current row iterator
                                        // instead of the document, so placeholders resolve against
                                        // that row.
                                        lines.Add(new TextDocumentLine(FormatText(textLine.Text, tableIterator, addProperties)) { TargetDevice = GetTarget(textLine), Align = GetAlign(textLine), Style = GetFontStyle(textLine) });
                                        break;
                                }
                            }
                        }
                        break;
                    case RegistrationsDocumentLineStructure registrationsLine:
                        // Each queued registration is emitted. When the marker has a TextTemplate
                        // and the queued line has a format object, the line's Text is overwritten
                        // in place from that object, without the extra properties.
                        foreach (var registrationLine in _lines.Where(l => l.Item1 is RegistrationDocumentLine).ToList())
                        {
                            var reg = (RegistrationDocumentLine)registrationLine.Item1;
                            if (registrationsLine.HaveParam<RegistrationsDocumentLineStructure, string>(p => p.TextTemplate) && registrationLine.Item2 != null)
                            {
                                reg.Text = FormatText(registrationsLine.TextTemplate, registrationLine.Item2, null);
                            }

                            lines.Add(reg);
                        }
                        break;
                    case CorrectionsDocumentLineStructure:
                        // Lines exposes the queued device lines, so this copies the queued
                        // corrections, and the payments branch the queued payments, in queue
                        // order.
                        foreach (var correctionLine in Lines.OfType<CorrectionDocumentLine>())
                        {
                            lines.Add(correctionLine);
                        }
                        break;
                    case PaymentsDocumentLineStructure:
                        foreach (var paymentLine in Lines.OfType<PaymentDocumentLine>())
                        {
                            lines.Add(paymentLine);
                        }
                        break;
                }
            }

            // Text lines whose text formatted to null or empty are dropped here, so a template
            // line like "[Comment]" disappears when Comment has no value.
            foreach (var line in lines)
            {
                if (line is TextDocumentLine rowLine && string.IsNullOrEmpty(rowLine.Text))
                {
                    continue;
                }

                printableDocument.AddLine(line);
            }

            return (printableDocument);
        }

        /// <summary>
        /// ForFiscal takes precedence when both flags are set.
        /// </summary>
        private TargetDeviceType GetTarget(Line line)
        {
            if (line.ForFiscal || line.ForNoFiscal)
            {
                if (line.ForFiscal)
                {
                    return TargetDeviceType.Fiscal;
                }

                return TargetDeviceType.NoFiscal;
            }

            return TargetDeviceType.All;
        }

        private Align GetAlign(TextDocumentLineStructure text)
        {
            if (!text.HaveParam<TextDocumentLineStructure, string>(p => p.Align))
            {
                return Align.Left;
            }

            // Enum.Parse is case-sensitive here and throws ArgumentException for a name that is
            // not a member; GetFontStyle behaves the same with FontStyle.
            return (Align)Enum.Parse(typeof(Align), text.Align);
        }

        private FontStyle GetFontStyle(TextDocumentLineStructure text)
        {
            if (!text.HaveParam<TextDocumentLineStructure, string>(p => p.FontStyle))
            {
                return FontStyle.Regular;
            }

            return (FontStyle)Enum.Parse(typeof(FontStyle), text.FontStyle);
        }

        private bool GetBooleanParamValueByName(string name, PropertyObject obj, IDictionary<string, object> addProperties)
        {
            // The name is first read from obj. A "Constants." prefix is removed and the rest is
            // read from the repository constants instead. Only a value that is still null falls
            // back to addProperties, under the stripped name. GetFormattedParamValueByName uses
            // the same order.
            var result = ((ISectionObject)obj).GetParamValue(name);
            if (name.StartsWith("Constants."))
            {
                name = name.Replace("Constants.", "");

                result = ((ISectionObject)_context.Repository.GetConstants()).GetParamValue(name);
            }

            if (result == null && addProperties != null)
            {
                addProperties.TryGetValue(name, out result);
            }

            return DataConverter.ToBoolean(result);
        }

        private object GetFormattedParamValueByName(string name, PropertyObject obj, IDictionary<string, object> addProperties, string format = null)
        {
            var result = ((ISectionObject)obj).GetParamValue(name);
            if (name.StartsWith("Constants."))
            {
                name = name.Replace("Constants.", "");

                result = ((ISectionObject)_context.Repository.GetConstants()).GetParamValue(name);
            }

            if (result == null && addProperties != null)
            {
                addProperties.TryGetValue(name, out result);
            }

            // A format applies only to DateTime, decimal and int values, in invariant culture:
            // decimal 25.5 with "0.00" gives "25.50" whatever the user locale.
            if (result is DateTime dateTime)
            {
                if (format != null)
                {
                    return dateTime.ToString(format, CultureInfo.InvariantCulture);
                }
            }
            else if (result is decimal dec)
            {
                if (format != null)
                {
                    return dec.ToString(format, CultureInfo.InvariantCulture);
                }
            }
            else if (result is int @int)
            {
                if (format != null)
                {
                    return @int.ToString(format, CultureInfo.InvariantCulture);
                }
            }

            // Without a format, int and decimal stay boxed numbers, while a DateTime or any other
            // value becomes its ToString text.
            if (result is int || result is decimal)
            {
                return result;
            }

            if (result == null)
            {
                return null;
            }

            return result.ToString();
        }

        private string FormatText(string text, PropertyObject obj, IDictionary<string, object> addProperties)
        {
            if (text == null)
            {
                return null;
            }

            // Matches a '[' whose next ']' comes before any other '[', up to that ']'. In
            // "[[Sum]]" this matches "[Sum]", and because the text contains the doubled form it is
            // unescaped to the literal "[Sum]". In "Total: [Sum]" the value of Sum is substituted,
            // or nothing when it is null.
            var regex = new Regex(@"\[(?=[^\[]*\]).*?\]");
            var collection = regex.Matches(text);

            foreach (var match in collection)
            {
                if (text.Contains($"[{match}]"))
                {
                    text = text.Replace($"[{match}]", match.ToString());
                }
                else
                {
                    var name = match.ToString().Replace("]", string.Empty).Replace("[", string.Empty);
                    var paramValue = GetFormattedParamValueByName(name, obj, addProperties)?.ToString();

                    // string.Replace changes every occurrence, so a placeholder repeated in the
                    // text is filled for all copies at once.
                    text = text.Replace(match.ToString(), paramValue ?? string.Empty);
                }
            }

            // Placeholders found while compiling are recorded with their format, and an empty
            // format becomes null. Rendering gets null as its data, so values come from the
            // KeyNotFound handler, which looks each recorded name up with its format.
            if (text.Contains("{{"))
            {
                var parameters = new List<FormatParameter>();

                var formatCompiler = new FormatCompiler();

                formatCompiler.PlaceholderFound += (sender, args) =>
                {
                    parameters.Add(new FormatParameter() { Name = args.Key, Format = args.Formatting == string.Empty ? null : args.Formatting });
                };

                // If compiling or rendering throws FormatException, the text is returned with only
                // its [Name] placeholders filled.
                try
                {
                    var generator = formatCompiler.Compile(text);
                    generator.KeyNotFound += (sender, args) =>
                    {
                        args.Handled = true;
                        var param = parameters.FirstOrDefault(p => p.Name == args.Key);
                        if (param != null)
                        {
                            args.Substitute = GetFormattedParamValueByName(param.Name, obj, addProperties, param.Format);
                        }
                    };
                    text = generator.Render(null);
                }
                catch (FormatException) { }
            }

            return text;
        }
    }
}
