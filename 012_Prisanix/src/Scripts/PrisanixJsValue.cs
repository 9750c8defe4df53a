using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Reports;
using NiL.JS;
using NiL.JS.BaseLibrary;
using NiL.JS.Core;
using NiL.JS.Core.Interop;
using NiL.JS.Extensions;
using System;
using System.Linq;

namespace Prisanix.Scripts;

/// <summary>
/// Значение JS, обёрнутое поверх KDataRow, документов, их табличных частей и PropertyObject,
/// чтобы из скрипта работали и геттеры (row.Cntry, doc.FieldName), и сеттеры
/// (row.Cntry = x, doc.F = x).
/// Неизвестное свойство на ExecutionContext возвращает null,
/// чтобы проверка `!x.y` в скрипте срабатывала штатно.
/// </summary>
public sealed class PrisanixJsValue : CustomType
{
	private readonly GlobalContext _globalContext;
	private readonly object _value;

	public PrisanixJsValue(GlobalContext globalContext, object value)
	{
		_globalContext = globalContext;
		_value = value;
		ValueType = JSValueType.Object;
		Value = this;
	}

	/// <summary>
	/// The form 015's script objects use: the value gets a global context of its own.
	/// </summary>
	public PrisanixJsValue(object value) : this(new GlobalContext(), value)
	{
	}

	public object GetInnerObject()
	{
		return _value;
	}

	/// <summary>
	/// Returned for writes: assigning to it copies the converted value into the wrapped row, table
	/// or property object.
	/// </summary>
	sealed class WriteAccessor(string name, object value) : JSValue
	{
		private readonly object _value = value;
		private readonly string _name = name;

		public override void Assign(JSValue value)
		{
			// A KDataRow may also be a PropertyObject, so this does not return and the value may
			// be set a second time below.
			if (_value is KDataRow)
				((KDataRow)_value)[_name] = ScriptHelper.GetNetValue(value);

			if (_value is DocumentTableObject dt && _name == "selectedIndex")
			{
				// The script may pass the number as a double, so it is converted rather than
				// unboxed to int.
				dt.SelectedIndex = Convert.ToInt32(ScriptHelper.GetNetValue(value));
				return;
			}

			(_value as PropertyObject)?[_name].SetValue(ScriptHelper.GetNetValue(value));
		}
	}

	protected override JSValue GetProperty(JSValue key, bool forWrite, PropertyScope propertyScope)
	{
		if (forWrite)
			return new WriteAccessor(key.ToString(), _value);

		// Numeric indexes give undefined, so wrapped objects cannot be indexed like arrays.
		if (key.ValueType == JSValueType.Integer)
			return JSValue.Undefined;

		var keyString = key.ToString();

		if (_value is KDataRow row)
		{
			// Any other name on a row reads a column, so a column named AcceptChanges cannot be
			// read.
			if (keyString == "AcceptChanges")
				return new Action(row.AcceptChanges);
			return _globalContext.ProxyValue(row[keyString]);
		}
		if (_value is DocumentObject doc && keyString == "tables")
			return _globalContext.ProxyValue(doc.Tables.Select(t => new PrisanixJsValue(_globalContext, t)).ToArray());

		// document.tables[i].count / selectedIndex
		if (_value is DocumentTableObject tableObj)
		{
			if (keyString == "count")
				return _globalContext.ProxyValue(tableObj.Count);
			if (keyString == "selectedIndex")
				return _globalContext.ProxyValue(tableObj.SelectedIndex);
		}

		// отдельное свойство: метаданные поля и строковое значение свойства связанного объекта
		if (_value is Property property)
		{
			if (keyString == "field")
				return _globalContext.ProxyValue(new ScriptMetadataField(property.Field));
			if (keyString == "getString")
				return _globalContext.ProxyValue(new Func<Arguments, string>((Arguments a) =>
					property.GetObject()[a[0].ToString()].ToString()));
		}

		if (_value is PropertyObject propertyObject)
		{
			switch (keyString)
			{
				case "getString":
					var valueFunc = new Func<Arguments, string>((Arguments a) =>
						propertyObject[a[0].ToString()].ToString());
					return _globalContext.ProxyValue(valueFunc);
				case "getProperty":
					return _globalContext.ProxyValue(new Func<Arguments, JSValue>((Arguments a) =>
						new PrisanixJsValue(_globalContext, propertyObject[a[0].ToString()])));
				case "getObj":
					return _globalContext.ProxyValue(new Func<Arguments, JSValue>((Arguments a) =>
						new PrisanixJsValue(_globalContext, propertyObject[a[0].ToString()].GetObject())));
			}

			// контекст выполнения отвечает null при обращении к несуществующему имени,
			// чтобы проверка `if (!x.y)` сработала штатно
			if (_value is ExecutionContext ec && !ec.HaveProperty(keyString))
				return _globalContext.ProxyValue(null);

			var result = propertyObject[keyString].GetValue();
			return _globalContext.ProxyValue(result);
		}
		return JSValue.Undefined;
	}
}
