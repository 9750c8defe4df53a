/*
 * Fills a ReportLines list from a dictionary query or from the lines declared in the metadata. It
 * syncs the items and checked items with the Lines and CheckedLines properties as lists of values,
 * each value falling back to its label. While an incoming value is applied, the control's own
 * change events are muted, and the handler then publishes the resulting list once.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Query;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class ReportLinesAdapter : ControlAdapter<ReportLinesMetadata, ReportLines>
    {
        public const string LinesProperty = "Lines";
        public const string CheckedLinesProperty = "CheckedLines";
        /// <summary>
        /// Set only while PropertyChanged writes to the control; the finally block clears it even
        /// if applying the value fails.
        /// </summary>
        private bool _donotRaiseEvent;

        public ReportLinesAdapter(ReportLinesMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new ReportLines(), context, parent)
        {
            Control.CheckedItemsChanged += (s, e) =>
            {
                if (!_donotRaiseEvent)
                {
                    SetPropertyValue(CheckedLinesProperty, () => Control.CheckedLines.Select(l => l.Value ?? l.Label).ToList());
                }
            };
            Control.ItemsChanged += (s, e) =>
            {
                if (!_donotRaiseEvent)
                {
                    SetPropertyValue(LinesProperty, () => Control.Lines.Select(l => l.Value ?? l.Label).ToList());
                }
            };

            if (!string.IsNullOrEmpty(metadata.DictionaryName))
            {
                // Dictionary lines use the Name column as both label and value, which needs
                // KApp.Context to be set when the adapter is built.
                Control.Lines = KApp.Context.Repository.ExecuteQuery(new DictCodeNameTemplate(metadata.DictionaryName, KApp.Context)).AsEnumerable().Select(r => new ReportLines.ReportLineItem { Label = (string)r["Name"], Value = (string)r["Name"] }).ToList();
            }
            else
            {
                // Labels are localized, while values default to the raw label; lines whose
                // localized label is empty are dropped.
                var lines = Metadata.DefinedLines.Select(l => new ReportLines.ReportLineItem { Label = LocalHelper.LocalizeText(l.Label), Value = !string.IsNullOrEmpty(l.Value) ? l.Value : l.Label }).Where(l => !string.IsNullOrEmpty(l.Label));
                Control.Lines = lines;

                var checkedLines = Metadata.DefinedLines.Where(l => l.Checked).Select(l => new ReportLines.ReportLineItem
                {
                    Label = LocalHelper.LocalizeText(l.Label),
                    Value = !string.IsNullOrEmpty(l.Value) ? l.Value : l.Label
                });
                Control.CheckedLines = checkedLines;
            }

            PropertyChanged += (p, v) =>
            {
                _donotRaiseEvent = true;
                try
                {
                    switch (p)
                    {
                        case LinesProperty:
                            // Lines are rearranged only when the metadata binds Lines to a
                            // parameter; otherwise the current lines are just published again.
                            if (DataIsParameter(Metadata.Lines))
                            {
                                var newLines = ((IEnumerable<string>)v).ToList();
                                // When the control is empty, new items take each string as both
                                // label and value.
                                if (!Control.Lines.Any())
                                {
                                    Control.Lines = newLines.Select(l => new ReportLines.ReportLineItem { Label = l, Value = l });
                                }
                                else if (newLines.OrderBy(s => s).SequenceEqual(Control.Lines.Select(l => l.Value ?? l.Label).OrderBy(s => s)) || !FormContext.IsFillingFromParametrizedObject)
                                {
                                    // Reordering happens when both lists hold the same values or
                                    // the context is not filling from a parametrized object. Items
                                    // are sorted by their value's position in the new list, and
                                    // values missing from it get -1 and move to the front; for
                                    // example, A,B,C with [C,A] gives B,C,A.
                                    Control.Lines = Control.Lines.ToList().OrderBy(l => newLines.IndexOf(l.Value)).ToList();
                                }
                            }
                            SetPropertyValue(LinesProperty, () => Control.Lines.Select(l => l.Value ?? l.Label).ToList());
                            return true;
                        case CheckedLinesProperty:
                            // Checked items are rebuilt with each string as both label and value.
                            Control.CheckedLines = ((IEnumerable<string>)v).Select(l => new ReportLines.ReportLineItem { Label = l, Value = l }).ToList();
                            SetPropertyValue(CheckedLinesProperty, () => Control.CheckedLines.Select(l => l.Value ?? l.Label).ToList());
                            return true;
                        default:
                            return false;
                    }
                }
                finally
                {
                    _donotRaiseEvent = false;
                }
            };
        }
    }
}
