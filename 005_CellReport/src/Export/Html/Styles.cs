/*
 * Registry that gives each distinct style or image URI a CSS class name and then writes the full
 * style sheet. Exporters call Add while building the markup and ToString once afterwards. The base
 * rules for the page, table and img come first, then one rule per style and one per image.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CellReport.Core;

namespace CellReport.Export.Html
{
    class Styles
    {
        private CellManager _manager;

        private Dictionary<BaseStyle, string> _styles = new Dictionary<BaseStyle, string>();

        private Dictionary<string, string> _images = new Dictionary<string, string>();

        public Styles(CellManager manager)
        {
            _manager = manager;
        }

        public string Add(BaseStyle style)
        {
            // A style that is already registered returns its existing name, so equal styles share
            // one class.
            if (_styles.ContainsKey(style))
            {
                return _styles[style];
            }
            // Names are c followed by the hex hash of a new GUID. The letter prefix keeps the
            // class name from starting with a digit.
            string name = "c" + Guid.NewGuid().GetHashCode().ToString("x");
            _styles.Add(style, name);
            return name;
        }

        public string Add(string uri)
        {
            if (_images.ContainsKey(uri))
            {
                return _images[uri];
            }
            // Image classes use the i prefix and are keyed by the URI string.
            string name = "i" + Guid.NewGuid().GetHashCode().ToString("x");
            _images.Add(uri, name);
            return name;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            CssClass.GetBodyClass().AppendTo(sb);
            CssClass.GetTableClass().AppendTo(sb);
            CssClass.GetImgClass().AppendTo(sb);
            foreach (var pair in _styles)
            {
                var css = CssClass.GetFromStyle(pair.Value, pair.Key);
                css.AppendTo(sb);
            }
            foreach (var pair in _images)
            {
                var css = CssClass.GetFromUri(pair.Value, pair.Key, _manager);
                css.AppendTo(sb);
            }
            return sb.ToString();
        }
    }
}
