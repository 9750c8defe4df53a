/*
 * A named parameter attached to a content. Target strings such as "Value" or "Style.Format" are
 * what the content classes look up. ExpressionID links the parameter to an expression that the
 * manager resolves lazily. ExecuteExpression pushes that expression's result into Value. The Value
 * getter converts the stored object to the System type named by Type. Every property change
 * notifies listeners and is forwarded to the owning content. Serialize and Parse map the settings
 * to XML attributes.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using CellReport.Core.Expressions;

namespace CellReport.Core.Contents
{
	/// <summary>
	/// Represents parameter for calculating values.
	/// </summary>
	[Serializable]
	public class Param : NotifyPropertyChanged
	{
		#region Constructor

		/// <summary>
		/// Initializes a new instance of <see cref="Param"/>.
		/// </summary>
		public Param(CellManager manager, BaseContent owner)
		{
			// Property setters notify through _owner, so an owner must be supplied before any
			// property is set; Parse and Clone set properties only after construction.
			_manager = manager;
			_owner = owner;
		}

		#endregion
		
		#region Methods

		/// <summary>
		/// Indicates whether parameter is a virtual parameter.
		/// Such parameters does not saved into file. They used for calculating values 
		/// dynamically.
		/// </summary>
		public bool IsVirtual { get; set; }
		
		#region Property Name

		private string _name;
		/// <summary>
		/// Gets or sets a name of parameter.
		/// </summary>
		public string Name
		{
			get { return _name; }
			set
			{
				// Assigning the same value again raises no notification.
				if (_name != value)
				{
					_name = value;
					OnPropertyChanged("Name");
				}
			}
		}

		#endregion

		/// <summary>
		/// The three fields below are dropped by binary serialization. SetManager and SetOwner must
		/// restore the manager and owner before expressions or notifications are used. The cached
		/// expression is resolved again from ExpressionID.
		/// </summary>
		[NonSerialized]
		private BaseExpression _expression;

		[NonSerialized]
		private CellManager _manager;

		[NonSerialized]
		private BaseContent _owner;

		internal void ExecuteExpression()
		{
			// The result goes through the Value setter, so a DecimalExpression also applies its
			// transformation to its own result.
			if (Expression != null)
				Value = Expression.GetValue(_manager);
		}

		internal void ResetExpression()
		{
			if (Expression != null)
				Expression.Reset();
		}

		/// <summary>
		/// Only a parameter pointing at oldId is retargeted; any other ID is left alone.
		/// </summary>
		internal void ReplaceExpressionId(string oldId, string newId)
		{
			if (ExpressionID == oldId)
				ExpressionID = newId;
		}

		internal void SetManager(CellManager manager)
		{
			_manager = manager;
		}

		internal void SetOwner(BaseContent content)
		{
			_owner = content;
		}

		#endregion

		#region Parameters

		#region Property Value

		private object _value;
		public object Value
		{
			get
			{
				// A SumExpression is recomputed on every read, and the stored value is ignored.
				if (Expression is SumExpression)
					return Expression.GetValue(_manager);
				// Type holds a name inside the System namespace. For example, Type "Int32" with a
				// stored "42" returns the int 42. An unknown name returns the raw object, and a
				// value that cannot be converted makes ChangeType throw.
				if (!String.IsNullOrEmpty(Type) && _value != null)
				{
					Type type = System.Type.GetType("System." + Type);
					if(type!=null)
						return Convert.ChangeType(_value, type);
				}
				return _value;
			}
			set
			{
				// A DecimalExpression turns the assigned value into its own result before storage.
				// Any other expression, or none, stores the value as given. The notification is
				// raised even if the value is unchanged.
				if(Expression is DecimalExpression)
					_value = Expression.GetValue(_manager,value);
				else
					_value = value;
				OnPropertyChanged("Value");
			}
		}

		#endregion

		#region Property Target

		private string _target;
		/// <summary>
		/// Gets or sets a target of parameter.
		/// </summary>
		public string Target
		{
			get { return _target; }
			set
			{
				if (_target != value)
				{
					_target = value;
					OnPropertyChanged("Target");
				}
			}
		}

		#endregion

		#region Property Expression

		private string _expressionId;
		/// <summary>
		/// Gets or sets a expression of parameter.
		/// </summary>
		public string ExpressionID
		{
			get { return _expressionId; }
			set
			{
				if (_expressionId != value)
				{
					_expressionId = value;
					OnPropertyChanged("ExpressionID");
				}
			}
		}

		/// <summary>
		/// Gets or sets caalculating expression;
		/// </summary>
		public BaseExpression Expression
		{
			get
			{
				// In design mode the expression is looked up on every read and never cached, so
				// edits to expressions are seen at once.
				if (CellManager.IsDesignMode && !string.IsNullOrEmpty(ExpressionID))
					return _manager.GetExpressionByID(ExpressionID);

				// Outside design mode the first non-null lookup is cached. A null result is looked
				// up again on the next read.
				if (_expression == null && !string.IsNullOrEmpty(ExpressionID))
					_expression = _manager.GetExpressionByID(ExpressionID);

				return _expression;
			}
			
			set
			{
				// Keeps ExpressionID in step with the object; clearing the expression stores an
				// empty ID, not null.
				if (value != null)
				{
					_expression = value;
					ExpressionID = _expression.ID;
				}
				else
				{
					_expression = null;
					ExpressionID = String.Empty;
				}
			}
		}

		#endregion

		#region Property Culture

		private string _culture;
		/// <summary>
		/// Gets or sets a culture of parameter.
		/// </summary>
		public string Culture
		{
			get { return _culture; }
			set
			{
				if (_culture != value)
				{
					_culture = value;
					OnPropertyChanged("Culture");
				}
			}
		}

		#endregion

		#region Property Format

		private string _format;
		/// <summary>
		/// Gets or sets a format of parameter.
		/// </summary>
		public string Format
		{
			get { return _format; }
			set
			{
				if (_format != value)
				{
					_format = value;
					OnPropertyChanged("Format");
				}
			}
		}

		#endregion

		#region Property Type

		private string _type;
		/// <summary>
		/// Gets or sets a type of parameter.
		/// </summary>
		public string Type
		{
			get { return _type; }
			set
			{
				if (_type != value)
				{
					_type = value;
					OnPropertyChanged("Type");
				}
			}
		}

		#endregion

		#region Property Assign

		private string _assign;
		/// <summary>
		/// Gets or sets a assign of parameter.
		/// </summary>
		public string Assign
		{
			get { return _assign; }
			set
			{
				if (_assign != value)
				{
					_assign = value;
					OnPropertyChanged("Assign");
				}
			}
		}

		#endregion

		#endregion

		/// <summary>
		/// ExpressionID is copied before Value, so the setter already sees the expression. Value is
		/// read through the getter, which applies the Type conversion, and written through the
		/// setter, so a DecimalExpression transforms it again in the new context.
		/// </summary>
		public Param Clone(CellManager manager, BaseContent owner)
		{
			Param param = new Param(manager, owner);
			param.Culture = Culture;
			param.ExpressionID = ExpressionID;
			param.Name = Name;
			param.Format = Format;
			param.Target = Target;
			param.Type = Type;
			param.Value = Value;
			param.Assign = Assign;
			return param;
		}

		internal XElement Serialize()
		{
			// XElement skips null content, so empty settings produce no attribute. "Expression" is
			// written only when the ID resolves to an expression.
			return new XElement("Param",
				!string.IsNullOrEmpty(Name) ? new XAttribute("Name", Name) : null,
				!string.IsNullOrEmpty(Target) ? new XAttribute("Target", Target) : null,
				Value != null ? new XAttribute("Value", GetValueForSerialization()) : null,
				!string.IsNullOrEmpty(Assign) ? new XAttribute("Assign", Assign) : null,
				Expression != null ? new XAttribute("Expression", ExpressionID) : null,
				!string.IsNullOrEmpty(Type) ? new XAttribute("Type", Type) : null,
				!string.IsNullOrEmpty(Format) ? new XAttribute("Format", Format) : null,
				!string.IsNullOrEmpty(Culture) ? new XAttribute("Culture", Culture) : null);
		}

		private string GetValueForSerialization()
		{
			// Dates use a fixed invariant pattern without an offset, which is the first pattern
			// GetValueForDeserialization accepts.
			if (Value is DateTime)
			{
				var date = (DateTime)Value;
				return date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
			}
		
			// Numbers become invariant decimal text; for example, 1234.5m becomes "1234.5". A
			// string under Type "Decimal", kept after a failed parse, is written back verbatim.
			if (Value is decimal || Value is int || Value is long || Type == "Decimal")
			{
				var number = Value as string;
				return number ?? Convert.ToDecimal(Value).ToString(CultureInfo.InvariantCulture);
			}

			return Value?.ToString();
		}

		internal static Param Parse(XElement element, CellManager manager, BaseContent owner)
		{
			// A missing Name becomes an empty string, while the other missing attributes stay
			// null.
			Param param = new Param(manager, owner);

			if (element.Attribute("Name") != null)
				param.Name = element.Attribute("Name")?.Value;
			else
				param.Name = string.Empty;

			if (element.Attribute("Target") != null)
				param.Target = element.Attribute("Target")?.Value;

			if (element.Attribute("Expression") != null)
				param.ExpressionID = element.Attribute("Expression")?.Value;

			// Type and Expression must be read before Value: deserialization switches on Type, and
			// the Value setter consults Expression.
			if (element.Attribute("Type") != null)
				param.Type = element.Attribute("Type")?.Value;

			if (element.Attribute("Value") != null)
				param.Value = GetValueForDeserialization(param, element.Attribute("Value")?.Value);

			if (element.Attribute("Culture") != null)
				param.Culture = element.Attribute("Culture")?.Value;

			if (element.Attribute("Format") != null)
				param.Format = element.Attribute("Format")?.Value;

			if (element.Attribute("Assign") != null)
				param.Assign = element.Attribute("Assign")?.Value;

			return param;
		}

		private static object GetValueForDeserialization(Param param, string value)
		{
			// Text matching neither pattern leaves the out variable at its default, so
			// DateTime.MinValue is returned and no error is raised.
			if (param.Type == "DateTime")
			{
				string[] formats = { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:sszzz" };
				DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var val);
				return val;
			}

			if (param.Type == "Decimal")
			{
				if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var val))
					return value;

				return val;
			}

			return value;
		}

		public override string ToString()
		{
			return Name ?? "Without name";
		}

		protected override void OnPropertyChanged(string name)
		{
			// Forwards the change to the owner with this parameter as the sender; a null owner
			// makes this throw.
			base.OnPropertyChanged(name);
			_owner.RaisePropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}
	}
}
