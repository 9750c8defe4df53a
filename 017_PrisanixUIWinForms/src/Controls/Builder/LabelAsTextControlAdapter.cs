/*
 * Shows a control whose text is a Mustache template built from the metadata label, or from the
 * name when the label is empty, and fills the template's placeholders from form context
 * properties. ProcessParams compiles the template, records each placeholder's key and format, and
 * hooks KeyNotFound so values come from the context when rendering with null data. When a context
 * property named by a placeholder changes, the text is rendered again through OnTextUpdate, which
 * subclasses may override.
 */
#region using

using Prisanix.Core;
using Mustache;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

#endregion using

namespace Prisanix.UI.WinForms.Controls.Builder
{
	/// <summary>
	/// Адаптер элемента управляющего с подписью в заданном формате
	/// </summary>
	public class LabelAsTextControlAdapter : ControlAdapter<ControlMetadata, Control>
	{
		protected class FormatParameter
		{
			public string Name { get; set; }
			public string Format { get; set; }
		}

		/// <summary>
		/// Placeholders found in the current template; refilled on each ProcessParams call and used
		/// to decide whether a context change needs a re-render.
		/// </summary>
		private readonly List<FormatParameter> _parameters = new List<FormatParameter>();
		private Generator _formatGenerator;

		public LabelAsTextControlAdapter(ControlMetadata metadata, Control control, FormContext context,
			BaseControlAdapter parent) : base(metadata, control, context, parent)
		{
			// The raw text is the template source; it is overwritten once rendered.
			Control.Text = string.IsNullOrEmpty(Metadata.Label) ? Metadata.Name : Metadata.Label;
			ProcessParams(Control.Text);
			// Rendered without OnTextUpdate, whose overrides may use fields their constructors set later.
			Control.Text = _formatGenerator.Render(null);
		}

		protected override void ContextPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.ContextPropertyChanged(sender, e);
			// Only changes to properties that appear as placeholders trigger a re-render.
			if (_parameters.Count > 0 && _parameters.Any(p => p.Name == e.PropertyName))
				ApplyParameters();
		}

		protected void ApplyParameters()
		{
			// Before ProcessParams has run there is no generator, so nothing is rendered.
			if (_formatGenerator != null)
				OnTextUpdate(_formatGenerator.Render(null));
		}

		protected virtual void OnTextUpdate(string text)
		{
			Control.Text = text;
		}

		/// <summary>
		/// The compiler's PlaceholderFound event fires during Compile, so _parameters is complete
		/// before the KeyNotFound handler can use it.
		/// </summary>
		protected void ProcessParams(string template)
		{
			_parameters.Clear();
			var compiler = new FormatCompiler();
			compiler.PlaceholderFound += (object sender, PlaceholderFoundEventArgs args) =>
			{
				_parameters.Add(new FormatParameter() { Name = args.Key, Format = args.Formatting });
			};
			_formatGenerator = compiler.Compile(template);
			_formatGenerator.KeyNotFound += (object sender, KeyNotFoundEventArgs args) =>
			{
				// Marking every miss handled keeps rendering going; a key not in _parameters
				// returns without setting Substitute.
				args.Handled = true;
				var param = _parameters.FirstOrDefault(p => p.Name == args.Key); 
				if (param == null)
					return;
				// A placeholder naming a property the context lacks renders as an empty string.
				if (!FormContext.HaveProperty(param.Name))
				{
					args.Substitute = string.Empty;
					return;
				}
				if (string.IsNullOrEmpty(param.Format))
				{
					args.Substitute = FormContext[param.Name].ToString();
					return;
				}

				// Plain ToString is the default; only Decimal, Int16, Int32, Int64, Byte and
				// DateTime fields apply the format, so a Decimal value of 12.5 with format 0.00
				// renders as 12.50, while other field types ignore the format.
				var formatVal = FormContext[param.Name].ToString();
				if (FormContext[param.Name].Field.TypeId == Prisanix.Metadata.Fields.FieldTypeId.Decimal)
					formatVal = ((decimal)FormContext[param.Name]).ToString(param.Format);

				// Short and Byte values are cast through int, and Long values through decimal, before
				// the final cast.
				if (FormContext[param.Name].Field.TypeId == Prisanix.Metadata.Fields.FieldTypeId.Int16)
					formatVal = ((short)(int)FormContext[param.Name]).ToString(param.Format);

				if (FormContext[param.Name].Field.TypeId == Prisanix.Metadata.Fields.FieldTypeId.Int32)
					formatVal = ((int)FormContext[param.Name]).ToString(param.Format);

				if (FormContext[param.Name].Field.TypeId == Prisanix.Metadata.Fields.FieldTypeId.Int64)
					formatVal = ((long)(decimal)FormContext[param.Name]).ToString(param.Format);

				if (FormContext[param.Name].Field.TypeId == Prisanix.Metadata.Fields.FieldTypeId.Byte)
					formatVal = ((byte)(int)FormContext[param.Name]).ToString(param.Format);

				if (FormContext[param.Name].Field.TypeId == Prisanix.Metadata.Fields.FieldTypeId.DateTime)
					formatVal = ((DateTime)FormContext[param.Name]).ToString(param.Format);

				args.Substitute = formatVal;
			};
		}
	}
}
