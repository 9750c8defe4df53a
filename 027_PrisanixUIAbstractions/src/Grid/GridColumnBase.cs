/*
 * Models a grid column independently of any UI toolkit. Settable properties raise PropertyChanged
 * through SetField only when the value actually changes, and the data methods fetch cell values
 * from an IGridDataSource. A plain field name is read straight from the source, while a dotted
 * path goes to DictionaryPathResolver, which follows dictionary references. String conversion
 * falls back to AltFieldName when the main field yields null, and the first display lookup that
 * infers a dictionary name caches it in BaseDictionaryName.
 */
using System;
using System.ComponentModel;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Abstractions.Localization;

namespace Prisanix.UI.Abstractions.Grid
{
	/// <summary>
	/// Framework-neutral grid column model.
	/// </summary>
	public abstract class GridColumnBase : IGridColumn, INotifyPropertyChanged
	{
		private float _height;
		private float _actualHeight;
		private float _width;
		private float _actualWidth;
		private string _headerText;
		private string _footerText;
		private bool _customWidth;
		private bool _newRow;
		private bool _showRawData;
		private bool _readOnly;
		private bool _canSort;
		private bool _canFilter;
		private string _filter;
		private bool _fixed;
		private bool? _sortedAsc;
		private string _fieldName;
		private string _altFieldName;
		/// <summary>
		/// Filled in on demand by ResolveDisplayString when the column has no name of its own.
		/// </summary>
		private string _baseDictionaryName;
		/// <summary>
		/// Backs the BackgroundColorField property.
		/// </summary>
		private string _backgroundColorFrom;
		private GridFooterType _footerType;
		private GridContentAlignment _footerAlignment;

		public event PropertyChangedEventHandler PropertyChanged;

		public bool CustomWidth
		{
			get => _customWidth;
			set => SetField(ref _customWidth, value, nameof(CustomWidth));
		}

		public bool NewRow
		{
			get => _newRow;
			set => SetField(ref _newRow, value, nameof(NewRow));
		}

		public bool ShowRawData
		{
			get => _showRawData;
			set => SetField(ref _showRawData, value, nameof(ShowRawData));
		}

		public bool? SortedAsc
		{
			get => _sortedAsc;
			set => SetField(ref _sortedAsc, value, nameof(SortedAsc));
		}

		public bool CanSort
		{
			get
			{
				// A dotted path is never sortable, whatever the stored flag says. For example,
				// "Customer.Name" reports false even after CanSort = true, although the setter
				// still stores the flag and raises the event.
				if (!_canSort)
					return false;
				return !(FieldName ?? string.Empty).Contains(".");
			}
			set => SetField(ref _canSort, value, nameof(CanSort));
		}

		public bool CanFilter
		{
			get => _canFilter;
			set => SetField(ref _canFilter, value, nameof(CanFilter));
		}

		public string Filter
		{
			get => _filter;
			set => SetField(ref _filter, value, nameof(Filter));
		}

		public bool Fixed
		{
			get => _fixed;
			set => SetField(ref _fixed, value, nameof(Fixed));
		}

		private bool _visible = true;
		public bool Visible
		{
			get => _visible;
			set => SetField(ref _visible, value, nameof(Visible));
		}

		public bool ReadOnly
		{
			get
			{
				// The mirror of CanSort: a dotted path is always read-only, even when the stored
				// flag is false.
				if (_readOnly)
					return true;
				return (FieldName ?? string.Empty).Contains(".");
			}
			set => SetField(ref _readOnly, value, nameof(ReadOnly));
		}

		public float Height
		{
			get => _height;
			set
			{
				// ActualHeight follows Height only when Height really changed. A value assigned
				// directly to ActualHeight stays until Height changes again.
				if (SetField(ref _height, value, nameof(Height)))
					ActualHeight = Height;
			}
		}

		public float ActualHeight
		{
			get => _actualHeight;
			set => SetField(ref _actualHeight, value, nameof(ActualHeight));
		}

		public float Width
		{
			get => _width;
			set
			{
				// ActualWidth tracks Width in the same way ActualHeight tracks Height.
				if (SetField(ref _width, value, nameof(Width)))
					ActualWidth = Width;
			}
		}

		public float ActualWidth
		{
			get => _actualWidth;
			set => SetField(ref _actualWidth, value, nameof(ActualWidth));
		}

		public string HeaderText
		{
			get => _headerText;
			set => SetField(ref _headerText, value, nameof(HeaderText));
		}

		public string FooterText
		{
			get => _footerText;
			set => SetField(ref _footerText, value, nameof(FooterText));
		}

		public string FieldName
		{
			get => _fieldName;
			set => SetField(ref _fieldName, value, nameof(FieldName));
		}

		public string BackgroundColorField
		{
			get => _backgroundColorFrom;
			set => SetField(ref _backgroundColorFrom, value, nameof(BackgroundColorField));
		}

		/// <summary>
		/// Null parts interpolate as empty. For example, a column of type X on field Amount with no
		/// AltFieldName gives "X_Amount_".
		/// </summary>
		public virtual string StateId => $"{GetType().Name}_{FieldName}_{AltFieldName}";

		public string? PresentationKey { get; set; }

		public string AltFieldName
		{
			get => _altFieldName;
			set => SetField(ref _altFieldName, value, nameof(AltFieldName));
		}

		public GridFooterType FooterType
		{
			get => _footerType;
			set => SetField(ref _footerType, value, nameof(FooterType));
		}

		public GridContentAlignment FooterAlignment
		{
			get => _footerAlignment;
			set => SetField(ref _footerAlignment, value, nameof(FooterAlignment));
		}

		public string BaseDictionaryName
		{
			get => _baseDictionaryName;
			set => SetField(ref _baseDictionaryName, value, nameof(BaseDictionaryName));
		}

		public virtual bool PreferNumericSort => false;

		/// <summary>
		/// Columns that prefer numeric sort export with a scale of 2; all others export with no
		/// fixed scale.
		/// </summary>
		public virtual int? ExportDecimalScale => PreferNumericSort ? 2 : null;

		public virtual bool ExcludeFromExport => false;

		public virtual object GetData(int row, IGridDataSource dataSource)
		{
			// A custom handler receives the whole row object instead of one field value.
			if (HasCustomDataHandler())
				return RaiseGetCustomData(dataSource.GetRow(row));

			return GetDataByField(FieldName, row, dataSource);
		}

		public object GetDataByField(string fieldName, int row, IGridDataSource dataSource)
			=> GetDataByField(fieldName, row, dataSource, raw: false);

		public object GetDataByField(string fieldName, int row, IGridDataSource dataSource, bool raw)
		{
			string[] parts = (fieldName ?? string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length <= 1)
				return raw ? dataSource.GetRawData(row, fieldName) : dataSource.GetData(row, fieldName);

			string? dictionaryName = BaseDictionaryName;
			// The cached BaseDictionaryName applies only to the column's own FieldName. For
			// AltFieldName or any other path, the object name of the first segment is looked up
			// afresh.
			if (string.IsNullOrEmpty(dictionaryName) || fieldName != FieldName)
				dictionaryName = dataSource.TryGetObjectName(parts[0]);

			// The raw flag chooses between GetRawData and GetData for every segment read during
			// the walk.
			return DictionaryPathResolver.ResolveValue(
				fieldName,
				dictionaryName,
				part => raw ? dataSource.GetRawData(row, part) : dataSource.GetData(row, part),
				dataSource.TryGetObjectName);
		}

		public virtual string ConvertDataToString(int row, IGridDataSource dataSource)
			=> ConvertDataToStringCore(row, dataSource, raw: false);

		/// <summary>
		/// The index addresses raw rows and goes straight to GetRawRow or GetRawData.
		/// </summary>
		public virtual string ConvertRawDataToString(int rawRow, IGridDataSource dataSource)
			=> ConvertDataToStringCore(rawRow, dataSource, raw: true);

		/// <summary>
		/// The base RaiseGetCustomData returns null, so an override that returns true here without
		/// also supplying data shows empty cells.
		/// </summary>
		public virtual bool HasCustomDataHandler() => false;

		public virtual object? RaiseGetCustomData(object? item) => null;

		public virtual void RaiseSetCustomData(object? item, object? data)
		{
		}

		protected virtual bool HasFormatting() => false;

		protected virtual string? FormatData(object? data)
		{
			if (data == null)
				return null;
			return data.ToString();
		}

		private string ConvertDataToStringCore(int row, IGridDataSource dataSource, bool raw)
		{
			object? data;
			if (HasCustomDataHandler())
				data = RaiseGetCustomData(raw ? dataSource.GetRawRow(row) : dataSource.GetRow(row));
			else
				data = GetDataByField(FieldName, row, dataSource, raw);

			if (data != null)
			{
				// ShowRawData skips the dictionary lookup; for example, a stored key of 15 shows
				// as "15" instead of the dictionary item's name.
				if (ShowRawData)
					return data.ToString() ?? string.Empty;
				return ResolveDisplayString(row, dataSource, data, FieldName, raw) ?? string.Empty;
			}

			// The alternate field is read only when the main value is null. An empty string is not
			// null, so it is shown and the fallback is not used.
			if (!string.IsNullOrEmpty(AltFieldName))
			{
				data = GetDataByField(AltFieldName, row, dataSource, raw);
				if (data != null)
				{
					if (ShowRawData)
						return data.ToString() ?? string.Empty;
					return ResolveDisplayString(row, dataSource, data, AltFieldName, raw) ?? string.Empty;
				}
			}

			return string.Empty;
		}

		private string? ResolveDisplayString(int row, IGridDataSource dataSource, object data, string fieldName, bool raw)
		{
			// The lookup works on a local copy so the resolver can fill it in. Only when the
			// column had no name of its own is the inferred name stored, which raises
			// PropertyChanged for BaseDictionaryName.
			string? dictionaryName = BaseDictionaryName;
			string? result = DictionaryPathResolver.ResolveDisplayString(
				fieldName,
				ref dictionaryName,
				data,
				part => raw ? dataSource.GetRawData(row, part) : dataSource.GetData(row, part),
				dataSource.TryGetObjectName);
			// Whatever name was inferred is cached, including one found while resolving
			// AltFieldName.
			if (string.IsNullOrEmpty(BaseDictionaryName) && !string.IsNullOrEmpty(dictionaryName))
				BaseDictionaryName = dictionaryName;

			return result ?? string.Empty;
		}

		protected void OnPropertyChanged(string property)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

		/// <summary>
		/// Detaches every subscriber at once.
		/// </summary>
		protected void ClearPropertyChangedHandlers() => PropertyChanged = null;

		/// <summary>
		/// Uses object.Equals, so null on both sides counts as equal. The bool result lets setters
		/// such as Height run follow-up work only on a real change.
		/// </summary>
		protected bool SetField<T>(ref T field, T value, string propertyName)
		{
			if (Equals(field, value))
				return false;
			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}
	}
}
