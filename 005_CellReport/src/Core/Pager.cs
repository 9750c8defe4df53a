/*
 * Describes one page header band: a height, a FromPage–ToPage range and optional left, center and
 * right content. ParsePagers reads Pager children from XML, Serialize writes one back, and Clone
 * deep-copies the content parts through a CellManager. AddExpressions gathers the expression IDs
 * used by the three parts and registers each expression with the manager. When the manager leaves
 * an expression under a different ID, it rewrites the parts to use that ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CellReport.Core.Contents;
using CellReport.Core.Expressions;

namespace CellReport.Core
{
    /// <summary>
    /// Details of the page header for the table
    /// </summary>
    [Serializable]
    public class Pager
    {
        /// <summary>
        /// Page header height (includes top margin)
        /// </summary>
        public float Height { get; set; }
        /// <summary>
        /// Starting page from which this header should be applied
        /// </summary>
        public int FromPage { get; set; }
        /// <summary>
        /// Final page on which the header should be applied
        /// </summary>
        public int ToPage { get; set; }
        /// <summary>
        /// Left part
        /// </summary>
        public BaseContent Left { get; set; }
        /// <summary>
        /// Central part
        /// </summary>
        public BaseContent Center { get; set; }
        /// <summary>
        /// Right part
        /// </summary>
        public BaseContent Right { get; set; }

        /// <summary>
        /// Cloning a Pager Object
        /// </summary>
        public Pager Clone(CellManager manager)
        {
            // The numbers are copied, each present part is cloned through the manager, and a
            // missing part stays null.
            return new Pager
            {
                Height = Height,
                FromPage = FromPage,
                ToPage = ToPage,
                Left = Left == null ? null : Left.Clone(manager),
                Center = Center == null ? null : Center.Clone(manager),
                Right = Right == null ? null : Right.Clone(manager)
            };
        }

        /// <summary>
        /// Appends to result, so existing entries are kept. An absent attribute leaves its property
        /// at 0, and an element with no Pager children adds nothing.
        /// </summary>
        public static void ParsePagers(CellManager manager, XElement element, IList<Pager> result)
        {
            var pagers = element.Elements("Pager");
            foreach (var p in pagers)
            {
                var pager = new Pager();

                if (p.Attribute("Height") != null)
                {
                    pager.Height = UnitsConverter.ParseUnit(p.Attribute("Height").Value, GraphicsUnit.Millimeter);
                }

                if (p.Attribute("FromPage") != null)
                {
                    // Parsed with the invariant culture; non-numeric text throws FormatException,
                    // and pagers added before that point stay in result.
                    pager.FromPage = int.Parse(p.Attribute("FromPage").Value, System.Globalization.CultureInfo.InvariantCulture);
                }

                if (p.Attribute("ToPage") != null)
                {
                    pager.ToPage = int.Parse(p.Attribute("ToPage").Value, System.Globalization.CultureInfo.InvariantCulture);
                }

                if (p.Element("Left") != null)
                {
                    pager.Left = BaseContent.Parse(manager, p.Element("Left"));
                }

                if (p.Element("Center") != null)
                {
                    pager.Center = BaseContent.Parse(manager, p.Element("Center"));
                }

                if (p.Element("Right") != null)
                {
                    pager.Right = BaseContent.Parse(manager, p.Element("Right"));
                }

                result.Add(pager);
            }
        }

        /// <summary>
        /// Returning null for missing content makes the surrounding XElement empty, because LINQ to
        /// XML ignores null content.
        /// </summary>
        private XElement GetContents(BaseContent content)
        {
            if (content != null)
            {
                return content.Serialize();
            }

            return null;
        }

        internal XElement Serialize()
        {
            // Left, Center and Right elements are always written, even when empty, so ParsePagers
            // finds all three on read-back and passes the empty ones to BaseContent.Parse.
            return new XElement("Pager",
                new XAttribute("Height", Height.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("FromPage", FromPage),
                new XAttribute("ToPage", ToPage),
                new XElement("Left", GetContents(Left)),
                new XElement("Center", GetContents(Center)),
                new XElement("Right", GetContents(Right)));
        }

        /// <summary>
        /// Found expressions for content
        /// </summary>
        /// <param name="manager">Cell Manager</param>
        /// <param name="expressions">List of expressions</param>
        public void AddExpressions(CellManager manager, List<BaseExpression> expressions)
        {
            List<string> ids = new List<string>();

            if (Left != null)
            {
                ids.AddRange(GetContentExpressions(Left));
            }

            if (Center != null)
            {
                ids.AddRange(GetContentExpressions(Center));
            }

            if (Right != null)
            {
                ids.AddRange(GetContentExpressions(Right));
            }

            // One ID can appear in several parts; de-duplicating registers each expression once.
            ids = ids.Distinct().ToList();

            foreach (var id in ids)
            {
                var expression = expressions.FirstOrDefault(x => x.ID == id);

                // The ID captured before this call is compared with the expression's ID
                // afterwards; a difference triggers the rewrite in all three parts.
                manager.ReplaceExpression(expression);

                // If the expression was replaced by an existing one,
                // replace its id in content params
                if (expression.ID != id)
                {
                    if (Left != null)
                    {
                        Left.ReplaceExpressionId(id, expression.ID);
                    }

                    if (Center != null)
                    {
                        Center.ReplaceExpressionId(id, expression.ID);
                    }

                    if (Right != null)
                    {
                        Right.ReplaceExpressionId(id, expression.ID);
                    }
                }
            }
        }

        private List<string> GetContentExpressions(BaseContent content)
        {
            List<string> result = new List<string>();

            // Collections are walked recursively, so parameters nested at any depth are found.
            // Other content contributes the non-empty ExpressionID of each parameter.
            if (content is CollectionContent)
            {
                result.AddRange(((CollectionContent)content).GetContents().SelectMany(x => GetContentExpressions(x)));
            }
            else
            {
                result.AddRange(content.GetParams().Where(x => !String.IsNullOrEmpty(x.ExpressionID)).Select(x => x.ExpressionID));
            }

            return result.Distinct().ToList();
        }
    }
}
