/*
 * Sets up the WinForms shell and turns metadata into controls and grid columns. Startup is meant
 * to run in order: CreateAndShowSplashForm, then CreateMainForm, which stores MainForm and blocks
 * in Application.Run. AddContentPanelToMainForm and SetMainFormText read MainForm and
 * KApp.Context, so they only work once those are set. The AddColumn overloads turn column metadata
 * or a Field into a GridView column; the metadata path first merges named styles through
 * ApplyStyles. The remaining helpers walk control trees to find forms, tab stops and start-focus
 * targets, resolve images by name, and scale fonts to control height.
 */
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.WinForms.Controls.Builder;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.BarCodeScaner;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
	public static class ControlsHelper
	{
		/// <summary>
		/// Each LoadControls call appends to this list, and nothing here clears it.
		/// </summary>
		private static readonly List<Type> _customControls = new List<Type>();

		internal static List<Type> CustomControls => _customControls;
		public static Panel ContentPanel { get; set; }
		public static Form MainForm { get; set; }

		/// <summary>
		/// MainForm must already be set. BringToFront puts the fill-docked panel first in z-order,
		/// so it is docked last and takes only the space left by other docked siblings.
		/// </summary>
		public static void AddContentPanelToMainForm()
		{
			ContentPanel = new Panel { Dock = DockStyle.Fill };
			MainForm.Controls.Add(ContentPanel);
			ContentPanel.BringToFront();
		}

		/// <summary>
		/// Right flags are tested before center flags, and anything else becomes Left. So
		/// MiddleRight gives Right, BottomCenter gives Center, and TopLeft gives Left.
		/// </summary>
		private static GridContentAlignment ToGridAlignment(ContentAlignment alignment)
			=> (alignment & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0 ? GridContentAlignment.Right
				: (alignment & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0 ? GridContentAlignment.Center
				: GridContentAlignment.Left;

		/// <summary>
		/// The splash is shown before Application.Run starts a message loop, so Refresh forces it
		/// to paint straight away. With no context or an empty resource, it keeps its default size
		/// and has no image.
		/// </summary>
		public static SplashForm CreateAndShowSplashForm()
		{
			var splashForm = new SplashForm
			{
				Status = LocalHelper.GetLocalString("#Login/Title")
			};

			var splashContent = KApp.Context?.Resources.GetResourceAsBytes("splash.jpg");
			if (splashContent != null && splashContent.Length > 0)
			{
				var splashImage =
					Image.FromStream(new MemoryStream(splashContent));
				// The window is the image size plus 20 pixels of height.
				splashForm.Size = new Size(splashImage.Size.Width, splashImage.Size.Height + 20);
				splashForm.Image = splashImage;
			}

			splashForm.Show();
			splashForm.Refresh();

			return splashForm;
		}

		/// <summary>
		/// The order matters: MainForm is assigned before SetMainFormText, which reads it. The
		/// scanner is started against the new form before the message loop runs. Application.Run
		/// blocks until the main form closes.
		/// </summary>
		public static void CreateMainForm(SplashForm splashForm)
		{
			ReportHelper.RegisterCellReportResolvers();

			var mainForm = new MainForm();
			ScanerUtils.StartScaner(ApplicationBootstrap.Config, mainForm);
			DeviceManager.Instance.AddDevices(ApplicationBootstrap.Config.Devices);
			MainForm = mainForm;
			// The splash stays up until the main form's Load event fires. A null splash is
			// allowed.
			MainForm.Load += (s, e) =>
			{
				if (splashForm != null)
				{
					splashForm.Close();
					splashForm.Dispose();
				}
			};

			SetMainFormText();

			Application.Run(MainForm);
		}

		/// <summary>
		/// For example, app name "Store", config "Local" and user "admin" give "Store (Local |
		/// admin)". A null app name gives " (Local | admin)".
		/// </summary>
		public static void SetMainFormText()
		{
			MainForm.Text = $@"{KApp.Context.Metadata.AppDescription.Name ?? string.Empty} (" +
							ApplicationBootstrap.Config.Name + @" | " + KApp.Context.Users.CurrentUser.Name +
							@")";
		}

		/// <summary>
		/// Searches the "Controls" folder next to the executing assembly, including subfolders.
		/// IsSubclassOf skips Control itself and keeps only derived types.
		/// </summary>
		public static void LoadControls()
		{
			var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Controls");
			if (Directory.Exists(path))
				foreach (var file in Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories))
				{
					try
					{
						foreach (var customControl in Assembly.LoadFrom(file).GetTypes()
							.Where(t => t.IsSubclassOf(typeof(Control))))
						{
							_customControls.Add(customControl);
						}
					}
					catch (BadImageFormatException)
					{
						// ignored
					}
				}
		}

		public static void ShowEventLog(string code = null, string objectTableName = null)
		{
			var eventLogForm = new LogFilterForm(code, objectTableName)
			{
				AppContext = KApp.Context
			};
			CommonWindowsManager.Instance.ShowForm(eventLogForm, null);
		}


		/// <summary>
		/// An extension form of FindForm for BaseForm.
		/// </summary>
		public static BaseForm FindBaseForm(this Control from)
		{
			return FindForm<BaseForm>(from);
		}

		/// <summary>
		/// The start control is returned only if it is T itself. Otherwise parents are walked until
		/// one is T, and null comes back at the root.
		/// </summary>
		public static T FindForm<T>(Control from) where T : Form
		{
			if (from is T) return from as T;

			// A context menu with no parent is not in the control tree, so the climb starts from
			// the control that opened it. Only that control's parents are tested, not the source
			// control itself.
			if (from is ContextMenuStrip {Parent: null} cms && cms.SourceControl != null)
				from = cms.SourceControl;

			while (from.Parent != null && !(from.Parent is T))
				from = from.Parent;

			return from.Parent as T;
		}

		/// <summary>
		/// Depth-first search. A control with TabStop set is returned at once. A control with no
		/// children and no TabStop gives null.
		/// </summary>
		internal static Control FindFirstTabStopControl(Control control)
		{
			if (control.TabStop)
				return control;

			if (control.Controls.Count == 0)
				return null;

			// Under a StackPanelAdapter tag the children are scanned from the last index down to
			// the first, so the last-added child is tried first. Other controls are scanned in
			// index order.
			if (control.Tag is StackPanelAdapter)
			{
				for (int i = control.Controls.Count - 1; i >= 0; i--)
				{
					if (control.Controls[i].TabStop)
						return control.Controls[i];

					var c = FindFirstTabStopControl(control.Controls[i]);
					if (c != null)
						return c;
				}
			}
			else
			{
				for (int i = 0; i < control.Controls.Count; i++)
				{
					if (control.Controls[i].TabStop)
						return control.Controls[i];

					var c = FindFirstTabStopControl(control.Controls[i]);
					if (c != null)
						return c;
				}
			}

			return null;
		}


		/// <summary>
		/// A control with no children returns null even if its own tag asks for start focus. Leaf
		/// controls are matched only by their parent's loop.
		/// </summary>
		internal static Control FindStartFocusControl(Control control)
		{
			if (control.Controls.Count == 0)
				return null;

			if (control.Tag is BaseControlAdapter cp && cp.BaseMetadata.StartFocus)
			{
				return control;
			}

			if (control.Tag is StackPanelAdapter)
			{
				for (int i = control.Controls.Count - 1; i >= 0; i--)
				{
					if (control.Controls[i].Tag is BaseControlAdapter cp1 && cp1.BaseMetadata.StartFocus)
					{
						return control.Controls[i];
					}

					var c = FindStartFocusControl(control.Controls[i]);
					if (c != null)
						return c;
				}
			}
			else
			{

				for (int i = 0; i < control.Controls.Count; i++)
				{
					if (control.Controls[i].Tag is BaseControlAdapter cp1 && cp1.BaseMetadata.StartFocus)
					{
						return control.Controls[i];
					}

					var c = FindStartFocusControl(control.Controls[i]);
					if (c != null)
						return c;
				}
			}

			return null;
		}

		/// <summary>
		/// Without a Style parameter the same instance is returned unchanged. Otherwise a deep
		/// clone is changed, so the caller's metadata stays as it was.
		/// </summary>
		public static T ApplyStyles<T, S>(T control)
			where T : ParametrizedObject, IStyled
			where S : StyleMetadata
		{
			if (control.HaveParam<T, string>(p => p.Style))
			{
				control = (control.DeepClone() as T)!;
				// Style names are split on spaces. A style matches only if its exact runtime type
				// is S, and unknown names are skipped. Parameters the control already has are
				// never overwritten, so earlier styles win. For example, with "bold wide", where
				// bold sets Width 100 and wide sets Width 200, Width ends up 100 unless the column
				// sets it itself.
				var styles = control.Style.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var styleName in styles)
				{
					var styleMetadata = KApp.Context.Metadata.Styles.FirstOrDefault(s =>
						s.Name == styleName && s.GetType() == typeof(S));
					if (styleMetadata != null)
					{
						foreach (var paramName in styleMetadata.Parameters.Keys.Where(p => p != "Name"))
						{
							if (!control.HaveParam(paramName))
								control.Parameters[paramName] = styleMetadata.Parameters[paramName];
						}
					}
				}
			}

			return control;
		}

		public static void AddColumn(IGridView gridView, GridViewColumnMetadata columnMetadata,
			string alternateLabel = null)
		{
			AddColumn(RequireWinFormsGrid(gridView), columnMetadata, alternateLabel);
		}

		public static void AddColumn(IGridView gridView, Field field)
		{
			AddColumn(RequireWinFormsGrid(gridView), field);
		}

		/// <summary>
		/// Only the concrete WinForms GridView is accepted; any other IGridView throws
		/// ArgumentException.
		/// </summary>
		private static GridView.GridView RequireWinFormsGrid(IGridView gridView)
		{
			if (gridView is GridView.GridView winFormsGrid)
				return winFormsGrid;

			throw new ArgumentException(
				"ControlsHelper.AddColumn currently requires a WinForms GridView.",
				nameof(gridView));
		}

		public static void AddColumn(GridView.GridView gridView, GridViewColumnMetadata columnMetadata,
			string alternateLabel = null)
		{
			// The column is left out if the user has a marker named MarkerForHide, or if
			// MarkerForView is set and the user has no marker with that name. These checks run
			// before ApplyStyles, so markers that come only from a style are not considered.
			if (columnMetadata.HaveParam<GridViewColumnMetadata, string>(p => p.MarkerForHide) &&
				KApp.Context.Users.CurrentUser.GetAllMarkers()
					.Any(m => m.Name == columnMetadata.MarkerForHide))
				return;

			if (columnMetadata.HaveParam<GridViewColumnMetadata, string>(p => p.MarkerForView) &&
				KApp.Context.Users.CurrentUser.GetAllMarkers()
					.All(m => m.Name != columnMetadata.MarkerForView))
				return;

			columnMetadata = ApplyStyles<GridViewColumnMetadata, GridViewColumnStyleMetadata>(columnMetadata);
			GridView.BaseColumn column;
			switch (columnMetadata.Type)
			{
				case FieldTypeId.Boolean:
					column = new GridView.CheckBoxColumn
					{
						TrueImage = columnMetadata.GetParam<string>(nameof(GridView.CheckBoxColumn.TrueImage)),
						FalseImage = columnMetadata.GetParam<string>(nameof(GridView.CheckBoxColumn.FalseImage)),
					};
					break;
				// Int32 and Decimal share DecimalColumn; the scale comes from metadata in both
				// cases.
				case FieldTypeId.Int32:
				case FieldTypeId.Decimal:
					column = new GridView.DecimalColumn
					{
						DecimalScale = columnMetadata.Scale,
						DecimalScaleFromContext = columnMetadata.ScaleFromContext,
					};
					if (columnMetadata.HaveParam(nameof(columnMetadata.ViewScale)))
						((GridView.DecimalColumn)column).ViewDecimalScale = columnMetadata.ViewScale;
					if (columnMetadata.HaveParam(nameof(GridView.DecimalColumn.IsRowNumber)))
						((GridView.DecimalColumn)column).IsRowNumber =
							columnMetadata.GetParam<bool>(nameof(GridView.DecimalColumn.IsRowNumber));
					break;
				case FieldTypeId.LinkToDictionary:
					if (columnMetadata.UseComboBox)
					{
						column = new GridView.ComboBoxColumn
						{
							DictionaryName = columnMetadata.ObjectName ??
											 columnMetadata.BaseObjectName
						};
					}
					else
					{
						var dictionaryColumn = new GridView.LinkToDictionaryColumn
						{
							DictionaryName = columnMetadata.ObjectName ??
											 columnMetadata.BaseObjectName,
							ViewField = columnMetadata.ViewField
						};
						if (columnMetadata.HaveParam(nameof(dictionaryColumn.DictionaryFormName)))
							dictionaryColumn.DictionaryFormName = columnMetadata.GetParam<string>(nameof(dictionaryColumn
								.DictionaryFormName));
						if (columnMetadata.HaveParam(nameof(dictionaryColumn.DictionaryType)))
							dictionaryColumn.DictionaryType = columnMetadata.GetParam<DictionaryTypeFilter>(nameof(
								dictionaryColumn
									.DictionaryType));
						if (columnMetadata.HaveParam(nameof(dictionaryColumn.ShowClearButton)))
							dictionaryColumn.ShowClearButton =
								columnMetadata.GetParam<bool>(nameof(dictionaryColumn.ShowClearButton));

						if (columnMetadata.HaveParam(nameof(dictionaryColumn.ShowOpenButton)))
							dictionaryColumn.ShowOpenButton =
								columnMetadata.GetParam<bool>(nameof(dictionaryColumn.ShowOpenButton));

						if (columnMetadata.HaveParam(nameof(dictionaryColumn.ShowSelectButton)))
							dictionaryColumn.ShowSelectButton =
								columnMetadata.GetParam<bool>(nameof(dictionaryColumn.ShowSelectButton));

						column = dictionaryColumn;
					}

					break;
				case FieldTypeId.DateTime:
					column = new GridView.DateTimeColumn();
					if (columnMetadata.HaveParam<GridViewColumnMetadata, string>(c => c.Format))
						((GridView.DateTimeColumn)column).Format = columnMetadata.Format;
					break;
				case FieldTypeId.Domain:
					column = new GridView.ComboBoxColumn
					{
						DomainName = columnMetadata.ObjectName
					};
					break;
				case FieldTypeId.Image:
					column = new GridView.ImageColumn();
					break;
				case FieldTypeId.Attachment:
				case FieldTypeId.LinkToAnyDocument:
					column = new GridView.LinkToDocumentColumn();
					break;
				default:
					column = new GridView.TextColumn();
					break;
			}

			column.AltFieldName = columnMetadata.AltName;
			column.BaseDictionaryName = columnMetadata.BaseObjectName;
			column.Width = columnMetadata.Width;
			column.NewRow = columnMetadata.NewRow;

			// The header comes from Label, then alternateLabel, then Name, and is localized in
			// each case.
			column.HeaderText = (columnMetadata.Label ?? alternateLabel ?? columnMetadata.Name)
				.LocalizeText();

			column.FieldName = columnMetadata.Name;
			column.ReadOnly = columnMetadata.ReadOnly;
			column.BackgroundColorField = columnMetadata.BackgroundColorField;

			if (columnMetadata.HaveParam<GridViewColumnMetadata, bool>(c => c.CanSort))
				column.CanSort = columnMetadata.CanSort;

			if (columnMetadata.HaveParam<GridViewColumnMetadata, bool>(c => c.CanFilter))
				column.CanFilter = columnMetadata.CanFilter;

			if (columnMetadata.HaveParam<GridViewColumnMetadata, string>(c => c.FooterText))
				column.FooterText = columnMetadata.FooterText.LocalizeText();

			// Enum.Parse is case-sensitive and throws on a name GridFooterType does not define.
			if (columnMetadata.HaveParam<GridViewColumnMetadata, string>(c => c.FooterType))
				column.FooterType =
					(GridFooterType)Enum.Parse(typeof(GridFooterType), columnMetadata.FooterType);

			if (columnMetadata.HaveParam<GridViewColumnMetadata, string>(c => c.FooterAlignment))
				switch (columnMetadata.FooterAlignment)
				{
					case "Right":
						column.FooterAlignment = GridContentAlignment.Right;
						break;
					case "Left":
						column.FooterAlignment = GridContentAlignment.Left;
						break;
					case "Center":
						column.FooterAlignment = GridContentAlignment.Center;
						break;
					// Other values are parsed as ContentAlignment names, so "MiddleRight" becomes
					// Right. A name that is not a ContentAlignment member throws.
					default:
						column.FooterAlignment =
							ToGridAlignment((ContentAlignment)Enum.Parse(typeof(ContentAlignment), columnMetadata.FooterAlignment));
						break;
				}

			if (columnMetadata.HaveParam<GridViewColumnMetadata, bool>(c => c.Visible))
				column.Visible = columnMetadata.Visible;

			if (columnMetadata.HaveParam<GridViewColumnMetadata, int>(c => c.Height))
				column.Height = columnMetadata.Height;

			// This applies only to text-based columns. The Font(FontFamily, float) constructor
			// keeps the family and sets regular style.
			if (columnMetadata.HaveParam<GridViewColumnMetadata, float>(c => c.FontSize) &&
				column is GridView.BaseTextColumn textColumn)
			{
				textColumn.TextFont = new Font(textColumn.TextFont.FontFamily, columnMetadata.FontSize);
			}

			column.Fixed = columnMetadata.Fixed;
			gridView.Columns.Add(column);
		}

		/// <summary>
		/// This is a simpler mapping straight from a Field, with no styles, markers or extra
		/// parameters. Each cast assumes the field's runtime class matches its TypeId; if not, an
		/// InvalidCastException is thrown.
		/// </summary>
		public static void AddColumn(GridView.GridView gridView, Field field)
		{
			GridView.BaseColumn column;
			switch (field.TypeId)
			{
				case FieldTypeId.Boolean:
					column = new GridView.CheckBoxColumn();
					break;
				case FieldTypeId.Decimal:
					var decimalField = (DecimalField)field;
					column = new GridView.DecimalColumn();
					((GridView.DecimalColumn)column).DecimalScale = decimalField.Scale;
					break;
				case FieldTypeId.Int32:
					column = new GridView.DecimalColumn();
					((GridView.DecimalColumn)column).DecimalScale = 0;
					break;
				case FieldTypeId.LinkToDictionary:
					var dictionaryField = (DictionaryField)field;
					column = new GridView.LinkToDictionaryColumn
					{
						DictionaryName = dictionaryField.DictionaryName
					};
					break;
				case FieldTypeId.DateTime:
					column = new GridView.DateTimeColumn();
					break;
				case FieldTypeId.Domain:
					var domainField = (DomainField)field;
					column = new GridView.ComboBoxColumn
					{
						DomainName = domainField.DomainName
					};
					break;
				case FieldTypeId.Image:
					column = new GridView.ImageColumn();
					break;
				case FieldTypeId.Attachment:
				case FieldTypeId.LinkToAnyDocument:
					column = new GridView.LinkToDocumentColumn();
					break;
				default:
					column = new GridView.TextColumn();
					break;
			}

			// A localized LocalName is used when present; otherwise the raw FieldName is shown
			// without localization.
			column.HeaderText = string.IsNullOrEmpty(field.LocalName)
				? field.FieldName
				: field.LocalName.LocalizeText();
			column.FieldName = field.FieldName;
			gridView.Columns.Add(column);
		}

		/// <summary>
		/// Depth-first, in child order. The starting control itself is never tested, only its
		/// descendants. Returns null if there is no match.
		/// </summary>
		public static T FindControl<T>(Control control) where T : class
		{
			foreach (Control c in control.Controls)
			{
				if (c is T)
					return c as T;
				var c1 = FindControl<T>(c);
				if (c1 != null) return c1;
			}

			return null;
		}


		/// <summary>
		/// Names are matched case-sensitively. An unknown name, or null, gives null, which lets
		/// GetImage move on to application resources.
		/// </summary>
		public static Image GetStandardImage(string name)
		{
			switch (name)
			{
				case "Help":
					return Properties.Resources.help;
				case "Report":
					return Properties.Resources.report_open;
				case "Refresh":
					return Properties.Resources.refresh_update;
				case "ArrowRight":
					return Properties.Resources.arrow_right;
				case "ArrowLeft":
					return Properties.Resources.arrow_left;
				case "ArrowUp":
					return Properties.Resources.arrow_up;
				case "ArrowDown":
					return Properties.Resources.arrow_down;
				case "Document":
					return Properties.Resources.document_flat;
				case "DocumentEdit":
					return Properties.Resources.document_flat_edit;
				case "DocumentDeleted":
					return Properties.Resources.document_flat_delete2;
				case "DocumentRegistered":
					return Properties.Resources.document_flat_check;
				case "Calculator":
					return Properties.Resources.calc;
				case "Calendar":
					return Properties.Resources.calendar2;
				case "Plus":
					return Properties.Resources.add;
				case "Minus":
					return Properties.Resources.remove;
				case "Cross":
					return Properties.Resources.delete;
				case "Chain":
					return Properties.Resources.link;
				case "Image":
					return Properties.Resources.picture;
				case "Error":
					return Properties.Resources.error_small;
				case "Warning":
					return Properties.Resources.warning;
				case "Info":
					return Properties.Resources.info;
				case "Locked":
					return Properties.Resources.security_lock;
				case "FromExcel":
					return Properties.Resources.document_flat_add_excel;
				default:
					return null;
			}
		}

		/// <summary>
		/// Null comes back only when there is no context, or the name is null or empty and not a
		/// standard name. A resource that is missing, empty or cannot be decoded gives the
		/// placeholder picture.
		/// </summary>
		public static Image GetImage(string name)
		{
			var img = GetStandardImage(name);
			if (img != null)
				return img;

			if (KApp.Context != null)
			{
				if (!string.IsNullOrEmpty(name))
				{
					var stream = KApp.Context.Resources.GetResourceAsStream(name);
					if (stream == null || stream.Length == 0)
					{
						return Properties.Resources.picture;
					}

					try
					{
						return Image.FromStream(stream);
					}
					catch
					{
						return Properties.Resources.picture;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Never returns null, because the placeholder covers both null cases of GetImage.
		/// </summary>
		public static Image GetImageOrDefault(string name)
		{
			return GetImage(name) ?? Properties.Resources.picture;
		}


		/// <summary>
		/// The handler runs once at once, then on every Resize. It re-measures with the current
		/// font each time, so repeated resizes converge on the target size.
		/// </summary>
		public static void ResizeFontFor(Control control)
		{
			var onResize = new EventHandler(delegate(object sender, EventArgs args)
			{
				try
				{
					using (var graphics = control.CreateGraphics())
					{
						// "Ij" covers both ascender and descender, so this gives a full line
						// height.
						var sizeNeeded = graphics.MeasureString("Ij", control.Font);
						if (sizeNeeded.Height > 0)
						{
							// The font is scaled so text fills 70% of the control height. For
							// example, Height 40 with a measured height of 20 gives m 1.4, so a
							// size 10 font becomes 14.
							double m = control.Height / (double)sizeNeeded.Height * .7;
							if (m > 0)
							{
								// Для сглаживания неточных размеров не изменяем шрифт.
								if (m is < .99 or > 1.01)
									control.Font = new Font(control.Font.FontFamily, (float)(control.Font.Size * m));
							}

							// Для заставки переразмещения текста в полях редактирования.
							if (control is TextBox { Text.Length: > 0 } tb)
							{
								// Deferred with BeginInvoke until the resize handling ends. The
								// selection is saved and restored, so the user's caret and
								// selection are unchanged after the caret jump. DoEvents lets the
								// box handle the move before the restore.
								control.BeginInvoke(new Action(() =>
								{
									try
									{
										var ss = tb.SelectionStart;
										var sl = tb.SelectionLength;
										if (tb.Text.Length > 0) tb.SelectionStart = tb.Text.Length - 1;
										Application.DoEvents();
										tb.SelectionStart = ss;
										tb.SelectionLength = sl;
									}
									catch (Exception)
									{
									}
								}));
							}
						}
					}
				}
				catch (Exception)
				{
				}
			});
			onResize(control, EventArgs.Empty);
			control.Resize += onResize;
		}
	}
}
