/*
 * Base description of a form control: every setting is a named parameter, read and written through
 * the inherited GetParameter and SetParameter under the same string as the property name. Nested
 * controls and event handlers share one ChildObjects collection. AddChild and AddEvent append to
 * it, and Children and Events read it back through GetChildren with the matching element type.
 * Subclasses add parameters and override OnLoad to fill defaults. Is<T> compares GetType with
 * typeof(T) exactly, so for a HelpButtonMetadata, Is<HelpButtonMetadata>() is true but
 * Is<ButtonMetadata>() is false.
 */
using Prisanix.Core;
using System;
using System.Collections.Generic;

namespace Prisanix.UI
{
    [Serializable]
    public class ControlMetadata : ParametrizedObject, IStyled
    {
        // Event support
        public void AddEvent(ControlEventMetadata eventMetadata)
        {
            // Events are not kept apart from child controls. They go into the same ChildObjects
            // list and are told apart only by type when Events is read.
            ChildObjects.Add(eventMetadata);
        }

        // Child controls support
        public void AddChild(ControlMetadata controlMetadata)
        {
            // Appends in call order to the same list that AddEvent uses.
            ChildObjects.Add(controlMetadata);
        }

        public string Style
        {
            get { return GetParameter<string>("Style"); }
            set { SetParameter(value, "Style"); }
        }

        public string ShortCut
        {
            get { return GetParameter<string>("ShortCut"); }
            set { SetParameter(value, "ShortCut"); }
        }

        public bool StartFocus
        {
            get { return GetParameter<bool>("StartFocus"); }
            set { SetParameter(value, "StartFocus"); }
        }
        public string State
        {
            get { return GetParameter<string>("State"); }
            set { SetParameter(value, "State"); }
        }

        public string ForeColor
        {
            get { return GetParameter<string>("ForeColor"); }
            set { SetParameter(value, "ForeColor"); }
        }
        public string BackColor
        {
            get { return GetParameter<string>("BackColor"); }
            set { SetParameter(value, "BackColor"); }
        }

        public string FontStyle
        {
            get { return GetParameter<string>("FontStyle"); }
            set { SetParameter(value, "FontStyle"); }
        }
        public string FontFamily
        {
            get { return GetParameter<string>("FontFamily"); }
            set { SetParameter(value, "FontFamily"); }
        }
        public string FontSize
        {
            get { return GetParameter<string>("FontSize"); }
            set { SetParameter(value, "FontSize"); }
        }

        /// <summary>
        /// Required and Enabled are strings, unlike the bool TabStop and ReadOnly, so the stored
        /// text is returned as it is with no conversion.
        /// </summary>
        public string Required
        {
            get { return GetParameter<string>("Required"); }
            set { SetParameter(value, "Required"); }
        }
        public string Enabled
        {
            get { return GetParameter<string>("Enabled"); }
            set { SetParameter(value, "Enabled"); }
        }
        public bool TabStop
        {
            get { return GetParameter<bool>("TabStop"); }
            set { SetParameter(value, "TabStop"); }
        }
        public bool ReadOnly
        {
            get { return GetParameter<bool>("ReadOnly"); }
            set { SetParameter(value, "ReadOnly"); }
        }

        public string Name
        {
            get { return GetParameter<string>("Name"); }
            set { SetParameter(value, "Name"); }
        }

        public string Group
        {
            get { return GetParameter<string>("Group"); }
            set { SetParameter(value, "Group"); }
        }

        public string Host
        {
            get { return GetParameter<string>("Host"); }
            set { SetParameter(value, "Host"); }
        }

        public string Label
        {
            get { return GetParameter<string>("Label"); }
            set { SetParameter(value, "Label"); }
        }

        public string Text
        {
            get { return GetParameter<string>("Text"); }
            set { SetParameter(value, "Text"); }
        }

        /// <summary>
        /// Margin is free text such as "3" or "2 5", as the subclasses set it. This class does not
        /// parse it.
        /// </summary>
        public string Margin
        {
            get { return GetParameter<string>("Margin"); }
            set { SetParameter(value, "Margin"); }
        }

        /// <summary>
        /// Subclasses call HaveParam before writing a Width or Height default, rather than testing
        /// the value read back here.
        /// </summary>
        public int Width
        {
            get { return GetParameter<int>("Width"); }
            set { SetParameter(value, "Width"); }
        }

        public int Height
        {
            get { return GetParameter<int>("Height"); }
            set { SetParameter(value, "Height"); }
        }

        /// <summary>
        /// Row, Column, RowSpan and ColSpan are plain integer parameters. None of the subclasses in
        /// these files gives them defaults.
        /// </summary>
        public int Row
        {
            get { return GetParameter<int>("Row"); }
            set { SetParameter(value, "Row"); }
        }

        public int Column
        {
            get { return GetParameter<int>("Column"); }
            set { SetParameter(value, "Column"); }
        }

        public int RowSpan
        {
            get { return GetParameter<int>("RowSpan"); }
            set { SetParameter(value, "RowSpan"); }
        }

        public int ColSpan
        {
            get { return GetParameter<int>("ColSpan"); }
            set { SetParameter(value, "ColSpan"); }
        }

        /// <summary>
        /// Each read of Children or Events calls GetChildren again on ChildObjects, so the result
        /// reflects additions made after an earlier read.
        /// </summary>
        public IEnumerable<ControlMetadata> Children { get { return GetChildren<ControlMetadata>(); } }
        public IEnumerable<ControlEventMetadata> Events { get { return GetChildren<ControlEventMetadata>(); } }

        /// <summary>Проверяет, что метаданные относятся в точности к указанному типу</summary>
        public bool Is<T>() where T : ControlMetadata { return GetType() == typeof(T); }
    }
}
