/*
 * Holds a cell content that records which mouse action (ActionType) it reacts to. Parse reads it
 * from an XML element, OnSerialize writes it back, and ToString gives a display label.
 */
using System;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
    [Serializable]
    public class ActionContent : BaseContent
    {
        public ActionContent(CellManager manager)
            : base(manager)
        {
            // New instances start as MouseDblClick, including ones parsed from XML that has no
            // Type attribute.
            Type = ActionType.MouseDblClick;
        }

        public ActionType Type { get; set; }

        internal static ActionContent Parse(CellManager manager, XElement element)
        {
            var result = new ActionContent(manager);
            if (element.Attribute("Type") != null)
            {
                // Enum.Parse matches the enum member name and throws on an unknown name.
                result.Type =
                    (ActionType)Enum.Parse(typeof(ActionType), element.Attribute("Type").Value);
            }
            return result;
        }

        protected override XElement OnSerialize(string contentName)
        {
            var result = base.OnSerialize(contentName ?? nameof(ActionContent));
            result.Add(new XAttribute("Type", Type));
            return result;
        }

        public override string ToString()
        {
            // Any value other than the two handled cases keeps this catch-all caption.
            var type = "Все";
            switch (Type)
            {
                case ActionType.MouseDblClick:
                    type = "Двойной клик";
                    break;
                case ActionType.MouseLeftClick:
                    type = "Левый клик";
                    break;
            }

            return $"Действие ({type})";
        }

    }
}
