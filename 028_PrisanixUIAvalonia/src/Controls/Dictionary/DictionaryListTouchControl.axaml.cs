using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Shell;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Prisanix.UI.Avalonia.Controls.Dictionary
{
	/// <summary>
	/// Touch-friendly dictionary list: large tiles in a WrapPanel.
	/// Supports hierarchical navigation (enter group tile), home and back buttons for groups,
	/// and tile selection assigning the selected code to the host form context.
	/// </summary>
	public partial class DictionaryListTouchControl : UserControl
	{
		DictionaryListTouchControlMetadata _metadata;
		DictionaryMetadata _dictionaryMetadata;

		// Current group being browsed (null = root level)
		DictionaryObject _parent;

		// Fixed list of codes, bypasses DB fetch
		IEnumerable<int> _fixedCodes;

		// Security
		bool _canBeRead;

		// Re-entrancy guard for RefreshList
		bool _inRefresh;

		// Selected code for highlight
		int _selectedCode;

		// Theme subscription tracking
		bool _themeHookAttached;

		public DictionaryListTouchControl()
		{
			InitializeComponent();

			AttachedToVisualTree += (_, __) =>
			{
				EnsureThemeHook();
				if (_metadata != null)
				{
					RefreshList();
				}
			};
			DetachedFromVisualTree += (_, __) =>
			{
				// Unsubscribing keeps the application-level event from holding on to a detached
				// control.
				DetachThemeHook();
			};
		}

		public FormContext HostFormContext { get; set; }

		public FormMetadata HostFormMetadata { get; set; }

		/// <summary>
		/// Console for logging errors.
		/// </summary>
		public AvaloniaConsoleViewModel Console { get; set; }

		public DictionaryListTouchControlMetadata Metadata {
			get => _metadata;
			// Recomputes the resolved dictionary and read permission but does not rebuild tiles.
			// That happens on attach or through an explicit RefreshList call.
			set { _metadata = value; ProcessMetadata(); }
		}

		/// <summary>
		/// Sets a fixed list of integer codes. When set, tiles are built from Repository.GetDictionaryItem
		/// for each code instead of querying the service. Set to null to restore normal mode.
		/// </summary>
		public IEnumerable<int> FixedCodes {
			get => _fixedCodes;
			set { _fixedCodes = value; RefreshList(); }
		}

		/// <summary>
		/// Code of the currently highlighted tile.
		/// </summary>
		public int SelectedCode => _selectedCode;

		/// <summary>
		/// Raised when a tile is selected. Passes the selected DictionaryObject.
		/// </summary>
		public event Action<DictionaryObject> Selected;

		// ---------------------------------------------------------------
		//  Theme hook
		// ---------------------------------------------------------------

		void EnsureThemeHook()
		{
			// Prevents a second subscription when the control is attached to the visual tree more
			// than once.
			if (_themeHookAttached) return;
			var app = global::Avalonia.Application.Current;
			if (app == null) return;
			app.ActualThemeVariantChanged += OnThemeChanged;
			_themeHookAttached = true;
		}

		void DetachThemeHook()
		{
			if (!_themeHookAttached) return;
			var app = global::Avalonia.Application.Current;
			if (app != null)
				app.ActualThemeVariantChanged -= OnThemeChanged;
			_themeHookAttached = false;
		}

		/// <summary>
		/// Deferred to background priority so the rebuild runs after the theme change has been
		/// processed.
		/// </summary>
		void OnThemeChanged(object sender, EventArgs e)
		{
			// Re-render tiles with the new theme colors
			Dispatcher.UIThread.Post(RefreshList, DispatcherPriority.Background);
		}

		void ProcessMetadata()
		{
			_dictionaryMetadata = null;
			// Cleared before the early returns, so a missing context or unknown dictionary name
			// leaves the control unreadable and RefreshList does nothing.
			_canBeRead = false;

			if (_metadata == null || KApp.Context == null) return;

			_dictionaryMetadata = KApp.Context.Metadata.Dictionaries.FirstOrDefault(
				m => m.ObjectName == _metadata.DictionaryName);
			if (_dictionaryMetadata == null) return;

			_canBeRead = KApp.Context.Users.CurrentUser.Role.GetDictionariesWhichCanBe(
				KApp.Context, DictionaryPermission.PermissionType.Read)
				.Any(d => d == _dictionaryMetadata.ObjectName);
		}

		// ---------------------------------------------------------------
		//  Data loading
		// ---------------------------------------------------------------

		/// <summary>
		/// Reloads the dictionary list from the service.
		/// </summary>
		public void RefreshList()
		{
			if (KApp.Context == null) return;
			if (!_canBeRead) return;
			if (_metadata == null) return;
			if (TilesPanel == null) return;

			// Fixed codes mode: build tiles directly from Repository, bypass service query
			if (_fixedCodes != null && _parent == null)
			{
				BuildTilesFromCodes(_fixedCodes);
				return;
			}

			// Re-entrancy guard
			if (_inRefresh) return;

			try
			{
				_inRefresh = true;

				ResolveListService(out string serviceName, out string methodName);

				BaseService service = KApp.Context.Services.GetService(serviceName);
				if (service == null)
					throw new PrisanixException($"Service '{serviceName}' not found.");

				MethodContext methodContext = service.CreateContext(methodName);
				methodContext["NoTree"] = true;
				methodContext["SortBy"] = DictionaryMetadata.NameFieldName;
				methodContext["SortAsc"] = true;
				// Zero requests the root level.
				methodContext["Parent"] = _parent?.Code ?? 0;
				methodContext["UseGrouping"] = true;
				methodContext["DictionaryListControl"].SetValue(_metadata.Clone());

				// Build filter list (copy from metadata, resolve @params from FormContext)
				var filterList = new List<DictionaryListFilterField>
				{
					new DictionaryListFilterField
					{
						// Deleted rows are excluded by this first filter, ahead of any filters
						// from metadata.
						Operation = WhereOperation.Equal,
						Value = false,
						FieldName = DictionaryMetadata.DeletedFieldName
					}
				};
				foreach (var filter in _metadata.Filter)
				{
					if (IsParameter(filter.Value))
					{
						// Copy filter, replacing the parameter value with the current filter value from FormContext
						var paramFilter = (DictionaryListFilterField)filter.Clone();
						// An @ parameter with no host context, or no matching property, becomes a
						// null filter value rather than the literal parameter text.
						string paramKey = Utils.NormalizeParamName(filter.Value?.ToString());
						paramFilter.Value = HostFormContext != null && HostFormContext.HaveProperty(paramKey)
							? HostFormContext[paramKey].GetValue() : null;
						filterList.Add(paramFilter);
					}
					else
					{
						filterList.Add(filter);
					}
				}
				methodContext["Filter"].SetValue(filterList);

				// Fill method parameters from host form context
				HostFormContext?.FillMethodContext(methodContext);
				// Set after FillMethodContext so values copied from the host form cannot switch
				// deleted rows back on.
				methodContext["HideDeleted"] = true;

				var result = service.Invoke(methodContext)?["Result"].GetValue() as QueryResult;
				BuildTilesFromQuery(result);
			}
			catch (Exception ex)
			{
				// Errors are logged, not rethrown. If the service lookup or call fails, the panel
				// keeps the tiles it already had.
				Console?.WriteError(ex.Message, ex.ToString());
			}
			finally
			{
				_inRefresh = false;
			}
		}

		void BuildTilesFromQuery(QueryResult data)
		{
			TilesPanel.Children.Clear();
			// Navigation buttons are added before any data, so they are always the leading tiles,
			// even when the query returns nothing.
			AddNavButtons();
			if (data == null) return;

			// Rewinds the result before reading, so a result that was already read is still fully
			// listed.
			data.ToBegin();
			while (data.Read())
			{
				var obj = (data.GetCurrent() as DictionaryObject);
				if (obj != null) AddTile(obj);
			}
		}

		void BuildTilesFromCodes(IEnumerable<int> codes)
		{
			TilesPanel.Children.Clear();
			AddNavButtons();
			if (codes == null) return;

			foreach (int code in codes)
			{
				var obj = KApp.Context.Repository.GetDictionaryItem(_dictionaryMetadata.ObjectName, code);
				if (obj != null) AddTile(obj);
			}
		}

		// ---------------------------------------------------------------
		//  Navigation buttons (back / home)
		// ---------------------------------------------------------------

		void AddNavButtons()
		{
			if (_parent == null) return;

			// Home button — go to root
			TilesPanel.Children.Add(CreateNavButton("⌂", () =>
			{
				_parent = null;
				RefreshList();
			}));

			// Back button — go to parent level
			if (_parent.Level > 0)
			{
				TilesPanel.Children.Add(CreateNavButton("↑", () =>
				{
					_parent = _parent.Parent;
					RefreshList();
				}));
			}
		}

		Control CreateNavButton(string text, Action onClick)
		{
			var btn = CreateTileButton(text, true, false);
			btn.Click += (_, __) => onClick();
			return btn;
		}

		// ---------------------------------------------------------------
		//  Tile construction
		// ---------------------------------------------------------------

		void AddTile(DictionaryObject obj)
		{
			// Groups are never highlighted; only leaf items matching the selected code are.
			bool selected = obj.Code == _selectedCode && !obj.IsGroup;
			var btn = CreateTileButton(obj.ToString(), obj.IsGroup, selected);
			btn.Click += (_, __) => OnTileSelected(obj);
			TilesPanel.Children.Add(btn);
		}

		Button CreateTileButton(string text, bool isGroup, bool selected)
		{
			// Falls back to 120 by 80 when metadata is missing or a size is zero or negative.
			int tileW = _metadata?.TileWidth > 0 ? _metadata.TileWidth : 120;
			int tileH = _metadata?.TileHeight > 0 ? _metadata.TileHeight : 80;

			// Colours are fixed when the tile is built, so a theme change needs a full rebuild to
			// take effect.
			bool isDark = Themes.ThemeService.EffectiveVariant == ThemeVariant.Dark;
			IBrush background, foreground;

			if (selected)
			{
				// Highlighted — primary blue
				background = Brushes.DodgerBlue;
				foreground = Brushes.White;
			}
			else if (isGroup)
			{
				// Group item — lighter background, distinct from content buttons
				background = new SolidColorBrush(isDark
					? Color.FromRgb(55, 55, 60)
					: Color.FromRgb(230, 230, 235));
				foreground = new SolidColorBrush(isDark
					? Color.FromRgb(224, 224, 224)
					: Color.FromRgb(26, 26, 26));
			}
			else
			{
				// Content item — light/dark, different from form background
				background = new SolidColorBrush(isDark
					? Color.FromRgb(45, 45, 48)
					: Color.FromRgb(245, 245, 247));
				foreground = new SolidColorBrush(isDark
					? Color.FromRgb(224, 224, 224)
					: Color.FromRgb(26, 26, 26));
			}

			var btn = new Button
			{
				Content = new TextBlock
				{
					Text = text,
					TextWrapping = TextWrapping.Wrap,
					TextAlignment = TextAlignment.Center,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
					Foreground = foreground
				},
				Width = tileW,
				Height = tileH,
				Margin = new global::Avalonia.Thickness(4),
				Classes = { "toolbar-button" },
				Background = background,
				Foreground = foreground
			};

			return btn;
		}

		// ---------------------------------------------------------------
		//  Tile selection → navigation + assign to FormContext
		// ---------------------------------------------------------------

		void OnTileSelected(DictionaryObject obj)
		{
			// Assign to FormContext
			if (!string.IsNullOrEmpty(_metadata?.CurrentName) && HostFormContext != null)
			{
				// Written for groups as well as leaves, and before the Selected event fires, so
				// handlers see the updated value.
				HostFormContext[_metadata.CurrentName] = obj.Code;
			}

			// Opening a group clears the highlight, while the group's code is still written to the
			// form context above.
			_selectedCode = obj.IsGroup ? 0 : obj.Code;

			// Raise Selected event
			Selected?.Invoke(obj);

			if (obj.IsGroup)
			{
				// Navigate into group — drill down
				_parent = obj;
				RefreshList();
			}
			else
			{
				// Leaf selected — post refresh to update the highlighted tile
				Dispatcher.UIThread.Post(RefreshList);
			}
		}

		// ---------------------------------------------------------------
		//  Helpers
		// ---------------------------------------------------------------

		void ResolveListService(out string serviceName, out string methodName)
		{
			// Example: only MethodName set gives that method on the host form's default service,
			// or on "System" if the form has none.
			bool hasSvc = !string.IsNullOrEmpty(_metadata.ServiceName);
			bool hasMth = !string.IsNullOrEmpty(_metadata.MethodName);

			if (!hasSvc && !hasMth)
			{
				serviceName = "System";
				methodName = "GetDictionaryListData";
				return;
			}

			methodName = hasMth ? _metadata.MethodName : "GetDictionaryListData";

			if (hasSvc)
			{
				serviceName = _metadata.ServiceName;
				return;
			}

			serviceName = HostFormMetadata?.DefaultServiceName;
			if (string.IsNullOrEmpty(serviceName)) serviceName = "System";
		}

		static bool IsParameter(object value)
		{
			var str = value?.ToString();
			// Only values whose text starts with '@' count as form parameters.
			return !string.IsNullOrEmpty(str) && str[0] == '@';
		}
	}
}
