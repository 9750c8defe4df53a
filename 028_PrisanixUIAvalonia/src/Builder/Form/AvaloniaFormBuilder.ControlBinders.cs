/*
 * Connects individual form controls to the form runtime and its FormContext parameters; each
 * binder takes a control that has already been built. Most binders put getter and setter delegates
 * on an AvaloniaFormNode so the runtime can read or write the control. They also subscribe to the
 * control's change events to push new values into FormContext, and skip that push when the node's
 * SkipUiSync flag is set. The dictionary list and journal hosts create their view model only once
 * the host Border attaches to the visual tree. The checked list and report lines binders load
 * context values into the UI under a local flag so that loading does not echo back into context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Controls.Attachments;
using Prisanix.UI.Avalonia.Controls.BarCode;
using Prisanix.UI.Avalonia.Controls.Calculator;
using Prisanix.UI.Avalonia.Controls.CheckedListBox;
using Prisanix.UI.Avalonia.Controls.Document;
using Prisanix.UI.Avalonia.Controls.Period;
using Prisanix.UI.Avalonia.Controls.ReportLines;
using Prisanix.UI.Avalonia.Controls.Users;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Journals;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;
using TheArtOfDev.HtmlRenderer.Avalonia;

namespace Prisanix.UI.Avalonia.Builder.Form;

/// <summary>Builds Avalonia form controls and binds them to the form runtime.</summary>
public static partial class AvaloniaFormBuilder
{
	#region Static Methods

	/// <summary>Handles beforerowedit.</summary>
	private static void BindGridControl(AvaloniaFormRuntime runtime, Prisanix.UI.Avalonia.Grid.AvaloniaGridView grid, GridViewMetadata metadata)
	{
		// The result decides whether an edit may start. A read-only grid refuses without firing
		// any events; otherwise the BeforeRowEdit handlers run and their async result is waited on
		// synchronously.
		grid.BeforeAnyEdit += delegate (Prisanix.UI.Abstractions.Grid.IGridView _)
		{
			if (grid.ReadOnly)
			{
				return false;
			}

			return FireControlEventsAsync(runtime, metadata, "BeforeRowEdit").GetAwaiter().GetResult();
		};
		grid.DoubleClick += delegate (object? _, global::Avalonia.Input.TappedEventArgs __)
		{
			// Double-click handlers are started without waiting, and their result is discarded.
			_ = FireControlEventsAsync(runtime, metadata, "DblClick");
		};
	}

	/// <summary>
	/// Shows the modal list when the host visual is attached.
	/// </summary>
	private static void BindDictionaryListControl(
		AvaloniaFormRuntime runtime,
		DictionaryListControlMetadata metadata,
		Border host)
	{
		// The view model stays null until the host is first attached, so a ContextRefreshed before
		// that does nothing because of the null-conditional call.
		DictionaryListControlViewModel? listVm = null;

		void EnsureListVm()
		{
			// AttachedToVisualTree fires again after each re-attach, and this guard keeps one view
			// model and view for the host's lifetime.
			if (listVm is not null)
			{
				return;
			}

			// Filters are passed as a delegate, so they are recomputed from the current context
			// each time the view model asks for them.
			listVm = new DictionaryListControlViewModel(
				metadata,
				runtime.FormMetadata,
				runtime.Dialogs,
				runtime.Console)
			{
				HostIsModal = true,
				HostRuntime = runtime,
				HostFormContext = runtime.FormContext,
				ResolveHostFilters = () => ResolveListFilters(runtime, metadata).ToList(),
			};
			listVm.UseGrouping = false;
			host.Child = new DictionaryListControlView { DataContext = listVm };
		}

		host.AttachedToVisualTree += (_, _) => EnsureListVm();
		runtime.ContextRefreshed += () => listVm?.ScheduleHostFilterRefresh();
	}

	/// <summary>Binds a DocumentControl to the form: loads it on SelectedCode change and stores it in FormContext.</summary>
	/// <param name="runtime">Form runtime context.</param>
	/// <param name="control">The DocumentControl instance.</param>
	/// <param name="controlNode">Form node for the control.</param>
	/// <param name="paramName">Name of the property/parameter holding the selected document GUID in the context.</param>
	/// <param name="controls">Flat control registry for parameter control resolution.</param>
	private static void BindDocumentControl(
		AvaloniaFormRuntime runtime,
		DocumentControl control,
		AvaloniaFormNode controlNode,
		string paramName,
		IReadOnlyDictionary<string, AvaloniaFormNode> controls)
	{
		// An empty Guid is exposed as null, so the runtime sees no selection instead of a zero
		// Guid.
		controlNode.Value = () => control.SelectedCode == Guid.Empty ? null : control.SelectedCode;
		controlNode.SetValue = v => control.SelectedCode = DataConverter.ToGuid(v);
		controlNode.HasEmptyValue = () => control.SelectedCode == Guid.Empty;

		control.SelectedCodeChanged += (_, _) =>
		{
			// While SkipUiSync is set on the node, a selection change is not written back to the
			// parameter.
			if (controlNode.SkipUiSync)
			{
				return;
			}
			runtime.FormContext[paramName].SetValue(
				control.SelectedCode == Guid.Empty ? null : control.SelectedCode);
		};
	}

	/// <summary>Builds the bind journal control.</summary>
	private static void BindJournalControl(AvaloniaFormRuntime runtime, JournalControl metadata, Border host)
	{
		JournalControlViewModel? journalVm = null;

		void EnsureJournalVm()
		{
			if (journalVm is not null)
			{
				return;
			}

			journalVm = new JournalControlViewModel(
				metadata,
				runtime.FormMetadata,
				runtime.Dialogs,
				runtime.Console)
			{
				WindowsManager = runtime.WindowsManager,
				HostIsModal = true,
				OwnerWindow = host.FindAncestorOfType<Window>() ?? TopLevel.GetTopLevel(host) as Window,
			};
			host.Child = new JournalControlView { DataContext = journalVm };
			// Initialization starts here but is not awaited, so the view may appear before loading
			// finishes.
			journalVm.InitializeAsync();
		}

		host.AttachedToVisualTree += (_, _) => EnsureJournalVm();
	}

	/// <summary>Binds a CheckedListBoxControl: syncs changes back to a list parameter of string codes.</summary>
	/// <param name="runtime">Form runtime context.</param>
	/// <param name="control">The CheckedListBoxControl instance.</param>
	/// <param name="checkedParam">Parameter name for the checked item values list.</param>
	/// <param name="itemsParam">Parameter name for initial items data source.</param>
	private static void BindCheckedListBoxControl(
		AvaloniaFormRuntime runtime,
		CheckedListBoxControl control,
		string? checkedParam,
		string? itemsParam)
	{
		var vm = control.ViewModel;
		// This is set while context values are being applied to the control, so that
		// CheckedItemsChanged raised by that work does not write back into context.
		var applyingFromContext = false;

		void SyncControlNode()
		{
			if (applyingFromContext)
			{
				return;
			}
			// The checked parameter is created as an ObjectField on first use if the form context
			// does not yet define it.
			if (!runtime.FormContext.HaveProperty(checkedParam!))
			{
				runtime.FormContext.AddProperty(new ObjectField(checkedParam!, checkedParam));
			}
			var checkedValues = vm.CheckedValues.ToList();
			// The write is skipped when the stored list already matches in the same order. For
			// example, stored ["A","B"] against checked ["A","B"] gives no write, but ["B","A"] is
			// written.
			if (runtime.FormContext.HaveProperty(checkedParam!) &&
				TryReadStringSequence(runtime.FormContext[checkedParam!].GetValue(), out var existing) &&
				existing.SequenceEqual(checkedValues))
			{
				return;
			}
			runtime.FormContext[checkedParam!].SetValue(checkedValues);
		}

		void ApplyContextToUi()
		{
			// The finally block clears the flag even if SetItems or SetCheckedItems throws, so
			// later user changes still sync.
			applyingFromContext = true;
			try
			{
				// Items are loaded first, and the checked values from context are applied on top
				// of them. Parameters that are missing or are not string sequences are left
				// untouched.
				if (runtime.FormContext.HaveProperty(itemsParam!) &&
					TryReadStringSequence(runtime.FormContext[itemsParam!].GetValue(), out var items))
				{
					vm.SetItems(items);
				}
				if (runtime.FormContext.HaveProperty(checkedParam!) &&
					TryReadStringSequence(runtime.FormContext[checkedParam!].GetValue(), out var checkedFromParam))
				{
					vm.SetCheckedItems(checkedFromParam);
				}
			}
			finally
			{
				applyingFromContext = false;
			}
		}

		vm.CheckedItemsChanged += (_, _) => SyncControlNode();
		// Context is applied once at bind time; this binder has no ContextRefreshed subscription.
		ApplyContextToUi();
	}

	/// <summary>Wires two-way binding between a <see cref="UsersMultiSelector"/> and an object-collection parameter.</summary>
	private static void BindUsersMultiSelectorControl(
		AvaloniaFormRuntime runtime,
		UsersMultiSelector selector,
		AvaloniaFormNode selectorNode,
		string paramName,
		AvaloniaFormNode emptyNode)
	{
		// getter: current Users user codes → list
		selectorNode.Value = () => selector.Users
			.Select(u => u.Code)
			.ToList();

		// setter: accept a single Guid, a sequence of Guids, any sequence convertible to Guids, or null
		selectorNode.SetValue = v =>
		{
			// A single Guid is wrapped in a one-element collection.
			if (v is Guid singleUser)
			{
				selector.SetUsersByCodes([singleUser]);
			}
			else if (v is IEnumerable<Guid> guids)
			{
				selector.SetUsersByCodes(guids);
			}
			else if (v is System.Collections.IEnumerable seq)
			{
				// Each item of a non-generic sequence goes through DataConverter.ToGuid, so a list
				// of three values where one fails to convert selects two users.
				var list = new List<Guid>();
				foreach (var item in seq)
				{
					try { list.Add(DataConverter.ToGuid(item)); } catch { /* skip non-guid */ }
				}
				selector.SetUsersByCodes(list);
			}
			else
			{
				// Anything else, including null, clears the selection.
				selector.SetUsers(null);
			}
		};

		// is-empty
		emptyNode.HasEmptyValue = () => selector.Users.Count == 0;

		// form→metadata sync: push list of user codes to metadata when selection changes
		selector.UsersChanged += (_, _) =>
		{
			if (selectorNode.SkipUiSync)
			{
				return;
			}
			// Each change stores a new list of codes, not the selector's own collection.
			runtime.FormContext[paramName].SetValue(
				selector.Users.Select(u => u.Code).ToList());
		};
	}

	/// <summary>Loads the attachments of the dictionary item or document held by the object parameter.</summary>
	private static void BindAttachmentsControl(
		AvaloniaFormRuntime runtime,
		Prisanix.UI.Avalonia.Controls.Attachments.AttachmentsControl control,
		AttachmentsControlMetadata metadata,
		string? objectParam)
	{
		// int.MinValue as the starting value lets the first reload pass the same-code check for
		// any code, including 0.
		int lastDictCode = int.MinValue;
		// The token is shared by both branches; each reload that gets past the same-code check
		// replaces it, so only the newest pending load may update the control.
		Guid lastToken = Guid.Empty;
		Guid lastDocCode = Guid.Empty;

		void Reload()
		{
			// Without an object parameter nothing is loaded. A disabled control also skips
			// loading, and the last codes stay unchanged so a later reload can still load.
			if (string.IsNullOrEmpty(objectParam) || !runtime.FormContext.HaveProperty(objectParam))
			{
				return;
			}
			if (!control.IsEnabled)
			{
				return;
			}

			var raw = runtime.FormContext[objectParam].GetValue();
			// The object's metadata is looked up by name on every reload; if it is neither a
			// dictionary nor a document, nothing happens.
			var objMetadata = Prisanix.KApp.Context?.Metadata?.All
					?.FirstOrDefault(m => m.ObjectName == metadata.ObjectName);
			if (objMetadata is DictionaryMetadata)
			{
				var code = DataConverter.ToInt32(raw);
				// An unchanged code returns early, so a context refresh that leaves the object the
				// same does not reload.
				if (lastDictCode == code)
				{
					return;
				}
				lastDictCode = code;
				var token = Guid.NewGuid();
				lastToken = token;
				// The current attachments are cleared at once so the previous object's files are
				// not shown while loading. A code of 0 leaves the control empty.
				control.SetAttachments(null, null);
				if (code == 0)
				{
					return;
				}
				// The item is fetched synchronously before the background task; if none is found,
				// the control stays empty.
				var baseObj = Prisanix.KApp.Context.Repository.GetDictionaryItem(objMetadata.ObjectName, code);
				if (baseObj is null)
				{
					return;
				}
				// Load attachments in the background to keep the UI responsive.
				_ = Task.Run(async () =>
				{
					// Additional guard against rapid successive SQL evaluations of the objectParam.
					await Task.Delay(50).ConfigureAwait(false);
					// The token is checked before the query, after it, and again on the UI thread.
					// For example, if reload A sets token t1 and reload B sets t2 within 50 ms,
					// A's task sees t2 and exits.
					if (lastToken != token)
					{
						return;
					}
					var loaded = Prisanix.KApp.Context.Repository
						.GetAllAttachments(objMetadata.ObjectName, code)
						.ToList();
					if (lastToken != token)
					{
						return;
					}
					// The control is updated on the Avalonia UI thread because the query runs on a
					// pool thread.
					await Dispatcher.UIThread.InvokeAsync(() =>
					{
						if (lastToken == token)
						{
							control.SetAttachments(loaded, baseObj);
						}
					});
				});
			}
			else if (objMetadata is DocumentMetadata)
			{
				// This branch matches the dictionary one but is keyed by Guid: Guid.Empty means no
				// document, and lastDocCode tracks the last code seen.
				var code = DataConverter.ToGuid(raw);
				if (lastDocCode == code)
				{
					return;
				}
				lastDocCode = code;
				var token = Guid.NewGuid();
				lastToken = token;
				control.SetAttachments(null, null);
				if (code == Guid.Empty)
				{
					return;
				}
				var baseObj = Prisanix.KApp.Context.Repository.GetDocument(code);
				if (baseObj is null)
				{
					return;
				}
				_ = Task.Run(async () =>
				{
					// Additional guard against rapid successive SQL evaluations of the objectParam.
					await Task.Delay(50).ConfigureAwait(false);
					if (lastToken != token)
					{
						return;
					}
					var loaded = Prisanix.KApp.Context.Repository
						.GetAllAttachments(objMetadata.ObjectName, code)
						.ToList();
					if (lastToken != token)
					{
						return;
					}
					await Dispatcher.UIThread.InvokeAsync(() =>
					{
						if (lastToken == token)
						{
							control.SetAttachments(loaded, baseObj);
						}
					});
				});
			}
		}

		// Attachments load once at bind time and again on every context refresh.
		Reload();
		runtime.ContextRefreshed += Reload;
	}

	/// <summary>Renders an HTML label from its mustache template and re-renders it when the theme changes.</summary>
	private static void BindHtmlLabelControl(
		HtmlLabel label,
		AvaloniaFormNode labelNode,
		HtmlLabelMustacheBinder mustache)
	{
		// The application is captured once; it is used both to subscribe and to unsubscribe the
		// theme handler.
		var app = global::Avalonia.Application.Current;

		void RenderLabel()
		{
			label.Text = HtmlThemeStyles.ApplyThemeDefaultsToHtml(mustache.Render());
		}

		// Setting a value compiles the new template and renders it; reading the value returns the
		// rendered HTML, not the template.
		labelNode.SetValue = v =>
		{
			mustache.Compile(v?.ToString() ?? string.Empty);
			RenderLabel();
		};
		labelNode.Value = () => label.Text;

		void OnThemeChanged(object? sender, EventArgs e)
		{
			// Re-rendering is posted at Background priority instead of running inside the
			// theme-change event.
			Dispatcher.UIThread.Post(RenderLabel, DispatcherPriority.Background);
		}

		// Without a current Application the label still renders, but it does not follow theme
		// changes.
		if (app is null)
		{
			return;
		}

		app.ActualThemeVariantChanged += OnThemeChanged;
		// The handler is removed when the label leaves the visual tree, so the application event
		// no longer references it; re-attaching does not subscribe again.
		label.DetachedFromVisualTree += (_, __) => app.ActualThemeVariantChanged -= OnThemeChanged;
	}

	/// <summary>Binds a DateTimePeriod control to the model layer by subscribing to model changes.</summary>
	private static void BindPeriodControl(
		AvaloniaFormRuntime runtime,
		Period period,
		string startParam,
		string endParam)
	{
		// The cast requires the period's Content to exist and to have a PeriodViewModel as
		// DataContext; otherwise it throws.
		var periodVm = (PeriodViewModel)period.Content!.DataContext!;
		void SyncStartParam()
		{
			if (!runtime.FormContext.HaveProperty(startParam))
			{
				// A missing start parameter is created as a DateTimeField before the value is
				// stored.
				runtime.FormContext.AddProperty(new DateTimeField(startParam, startParam));
			}
			runtime.FormContext[startParam].SetValue(periodVm.StartDateTime);
		}
		void SyncEndParam()
		{
			if (!runtime.FormContext.HaveProperty(endParam))
			{
				runtime.FormContext.AddProperty(new DateTimeField(endParam, endParam));
			}
			runtime.FormContext[endParam].SetValue(periodVm.EndDateTime);
		}
		// The handler is attached before the initial values are applied, so assigning them below
		// can raise PropertyChanged and write the resolved DateTime back to the parameter.
		periodVm.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(PeriodViewModel.StartDateTime))
			{
				SyncStartParam();
			}
			else if (e.PropertyName == nameof(PeriodViewModel.EndDateTime))
			{
				SyncEndParam();
			}
		};
		// Apply initial values held in FormContext to the period.
		void ApplyContextToPeriod()
		{
			if (runtime.FormContext.HaveProperty(startParam))
			{
				var sv = runtime.FormContext[startParam].GetValue();
				// A DateForGenerate value is resolved through DateHelper.GetDate, other non-null
				// values are converted, and null leaves the period unchanged.
				if (sv is DateForGenerate dfSt)
				{
					periodVm.StartDateTime = Prisanix.Core.DateHelper.GetDate(dfSt);
				}
				else if (sv is not null)
				{
					periodVm.StartDateTime = DataConverter.ToDateTime(sv);
				}
			}
			if (runtime.FormContext.HaveProperty(endParam))
			{
				var ev = runtime.FormContext[endParam].GetValue();
				if (ev is DateForGenerate dfEn)
				{
					periodVm.EndDateTime = Prisanix.Core.DateHelper.GetDate(dfEn);
				}
				else if (ev is not null)
				{
					periodVm.EndDateTime = DataConverter.ToDateTime(ev);
				}
			}
		}
		ApplyContextToPeriod();
	}

	/// <summary>Binds a ReportLines control to the model layer by subscribing to model value changes and syncing string list parameters.</summary>
	private static void BindReportLinesControl(
		AvaloniaFormRuntime runtime,
		Prisanix.UI.Avalonia.Controls.ReportLines.ReportLinesControl control,
		AvaloniaFormNode linesNode,
		string? linesParam,
		string? checkedParam)
	{
		var linesVm = control.ViewModel;
		var applyingFromContext = false;

		// Missing list parameters are added as ObjectField on demand.
		void EnsureParam(string name)
		{
			if (!runtime.FormContext.HaveProperty(name))
			{
				runtime.FormContext.AddProperty(new ObjectField(name, name));
			}
		}

		void SyncLinesToContext()
		{
			if (applyingFromContext)
			{
				return;
			}
			EnsureParam(linesParam!);
			var values = linesVm.LineValues.ToList();
			// As with the checked list, a write happens only when the stored sequence differs in
			// content or order.
			if (TryReadStringSequence(runtime.FormContext[linesParam!].GetValue(), out var existing) &&
				existing.SequenceEqual(values))
			{
				return;
			}
			runtime.FormContext[linesParam!].SetValue(values);
		}

		void SyncCheckedToContext()
		{
			if (applyingFromContext)
			{
				return;
			}
			EnsureParam(checkedParam!);
			var values = linesVm.CheckedValues.ToList();
			if (TryReadStringSequence(runtime.FormContext[checkedParam!].GetValue(), out var existing) &&
				existing.SequenceEqual(values))
			{
				return;
			}
			runtime.FormContext[checkedParam!].SetValue(values);
		}

		linesVm.LinesChanged += (_, _) => SyncLinesToContext();
		linesVm.CheckedItemsChanged += (_, _) => SyncCheckedToContext();

		// Reading the node value first pushes the current line order into context as a side
		// effect, then returns only the checked values.
		linesNode.Value = () =>
		{
			SyncLinesToContext();
			return linesVm.CheckedValues.ToList();
		};
		// The setter changes only the checked values; a value that is not a string sequence is
		// ignored.
		linesNode.SetValue = v =>
		{
			if (TryReadStringSequence(v, out var values))
			{
				linesVm.SetCheckedValues(values);
			}
		};

		void ApplyContextToUi()
		{
			applyingFromContext = true;
			try
			{
				// Unlike the sync methods, these reads check for null parameter names.
				if (linesParam is not null &&
					runtime.FormContext.HaveProperty(linesParam) &&
					TryReadStringSequence(runtime.FormContext[linesParam].GetValue(), out var lines))
				{
					// With no items yet, lines are built from the strings, each passed as itself
					// twice with false. Otherwise the existing items are reordered to match the
					// stored values.
					if (!linesVm.Items.Any())
					{
						linesVm.SetLines(lines.Select(s => (s, s, false)));
					}
					else
					{
						linesVm.ReorderByValues(lines);
					}
				}
				if (checkedParam is not null &&
					runtime.FormContext.HaveProperty(checkedParam) &&
					TryReadStringSequence(runtime.FormContext[checkedParam].GetValue(), out var checkedV))
				{
					linesVm.SetCheckedValues(checkedV);
				}
			}
			finally
			{
				applyingFromContext = false;
			}
		}

		ApplyContextToUi();
	}

	/// <summary>Builds the label text or applies the parameter/expression value at build time.</summary>
	private static void BindLabelControl(AvaloniaFormRuntime runtime, LabelMetadata metadata, TextBlock text)
	{
		void ApplyLabelText()
		{
			// A parameter reference shows the parameter's formatted value, using Format only when
			// the metadata sets it. If the parameter does not exist, control falls through to the
			// caption.
			if (AvaloniaFormRuntime.DataIsParameter(metadata.Label))
			{
				var paramName = AvaloniaFormRuntime.NormalizeParamName(metadata.Label);
				if (runtime.FormContext.HaveProperty(paramName))
				{
					text.Text = AvaloniaFormRuntime.FormatContextDisplayValue(
						runtime.FormContext[paramName],
						metadata.HaveParam(m => m.Format) ? metadata.Format : null);
					return;
				}
			}
			else if (AvaloniaFormRuntime.DataIsExpression(metadata.Label))
			{
				// An expression is evaluated and its result converted to text, with null shown as
				// empty.
				text.Text = DataConverter.ToString(runtime.GetValueOrRunExpression(metadata.Label)) ?? string.Empty;
				return;
			}

			text.Text = AvaloniaMetadataLocalizer.Caption(metadata) ?? string.Empty;
		}

		ApplyLabelText();

		// The runtime can later replace the label text through this entry, keyed by the label's
		// metadata; null text becomes empty.
		runtime.ControlMetadataBindings[metadata] = delegate (string t)
		{
			text.Text = t ?? string.Empty;
		};
	}

	/// <summary>Binds a barcode control's code text to its label value or expression.</summary>
	private static void BindBarCodeControl(AvaloniaFormRuntime runtime, string? labelRaw, BarCodeControl control, AvaloniaFormNode controlNode)
	{
		void ApplyCodeText()
		{
			var value = runtime.GetValueOrRunExpression(labelRaw);
			control.CodeText = DataConverter.ToString(value) ?? string.Empty;
		}

		controlNode.SetValue = v => control.CodeText = DataConverter.ToString(v) ?? string.Empty;
		controlNode.Value = () => control.CodeText;

		// A blank label gives empty code text and no evaluation. Otherwise the value or expression
		// is resolved once at bind time; later changes come only through SetValue.
		if (string.IsNullOrWhiteSpace(labelRaw))
		{
			control.CodeText = string.Empty;
			return;
		}

		ApplyCodeText();
	}

	/// <summary>Builds a native Avalonia Calculator bound directly to form context parameter metadata.</summary>
	private static void BindCalculatorControl(
		AvaloniaFormRuntime runtime,
		Prisanix.UI.Avalonia.Controls.Calculator.CalculatorControl calc,
		AvaloniaFormNode calcNode,
		string paramName,
		AvaloniaFormNode emptyNode)
	{
		calcNode.Value = () => calc.Value;
		calcNode.SetValue = v =>
		{
			// A Property argument is unwrapped to its current value before conversion to decimal.
			var inner = v is Property p ? p.GetValue() : v;
			calc.Value = DataConverter.ToDecimal(inner);
		};
		// A value of zero counts as empty, so a calculator showing 0 fails any required-value
		// check.
		emptyNode.HasEmptyValue = () => calc.Value == 0m;

		calc.PropertyChanged += (_, e) =>
		{
			// Only changes to the Value property are synced; other property changes are ignored.
			if (e.Property != Prisanix.UI.Avalonia.Controls.Calculator.CalculatorControl.ValueProperty)
			{
				return;
			}
			if (calcNode.SkipUiSync)
			{
				return;
			}
			runtime.FormContext[paramName].SetValue(calc.Value);
		};
	}

	/// <summary>Wires RadioButton node.</summary>
	private static void BindRadioButtonControl(
		AvaloniaFormRuntime runtime,
		global::Avalonia.Controls.RadioButton radio,
		AvaloniaFormNode radioNode,
		string paramName)
	{
		radioNode.Text = text => radio.Content = text ?? string.Empty;
		// An indeterminate (null) IsChecked is read as false.
		radioNode.Value = () => radio.IsChecked ?? false;
		radioNode.SetValue = v =>
		{
			var inner = v is Property p ? p.GetValue() : v;
			radio.IsChecked = DataConverter.ToBoolean(inner);
		};
		radioNode.IsFalse = () => !(radio.IsChecked ?? false);
		radio.IsCheckedChanged += (_, _) =>
		{
			if (radioNode.SkipUiSync)
			{
				return;
			}
			// The parameter receives a plain bool, with null also written as false.
			runtime.FormContext[paramName].SetValue(radio.IsChecked ?? false);
		};
	}

	/// <summary>Builds the select combo.</summary>
	private static void BindSelectComboControl(
		AvaloniaFormRuntime runtime,
		global::Avalonia.Controls.ComboBox combo,
		AvaloniaFormNode selectComboNode,
		string paramName,
		string? itemsParam,
		AvaloniaFormNode? emptyNode)
	{
		// Only DomainItem selections give a code; for any other item type the value is null.
		selectComboNode.GetValue = () => (combo.SelectedItem as DomainItem)?.Code;
		// No selection, or a DomainItem with code 0, counts as empty.
		selectComboNode.IsEmpty = () => combo.SelectedItem == null || (combo.SelectedItem as DomainItem)?.Code == 0;

		selectComboNode.GetText = () => (combo.SelectedItem as DomainItem)?.Code;
		selectComboNode.IsText = () => combo.SelectedItem == null || (combo.SelectedItem as DomainItem)?.Code == 0;

		selectComboNode.GetList = () =>
		{
			// For ComboBoxItemMetadata items, Value is preferred and Name is used when Value is
			// null.
			if (combo.SelectedItem is ComboBoxItemMetadata m)
			{
				return m.Value ?? m.Name;
			}
			return combo.SelectedItem?.ToString();
		};

		selectComboNode.IsList = () => combo.SelectedItem == null;

		selectComboNode.GetIndex = () => combo.SelectedItem as string ?? combo.SelectedItem?.ToString();

		selectComboNode.SetIndex = v =>
		{
			var text = v?.ToString();

			// Null or empty text clears the selection with index -1.
			if (string.IsNullOrEmpty(text))
			{
				combo.SelectedIndex = -1;
				return;
			}

			// Resolve against current options: SQL/params may assign the persisted string before the combobox is populated.
			if (combo.ItemsSource is IEnumerable<string> opts)
			{
				// Matching is ordinal and case-sensitive, so "Open" does not match "open". With no
				// match, the raw text itself is set as the selected item.
				combo.SelectedItem = opts.FirstOrDefault(i => string.Equals(i, text, StringComparison.Ordinal))
					?? text;
			}
			else
			{
				combo.SelectedItem = text;
			}
		};

		selectComboNode.IsIndex = () => combo.SelectedItem == null;

		selectComboNode.GetItem = () => combo.SelectedItem as string ?? combo.SelectedItem?.ToString();

		// The item is set as its string form, so non-string options never match by reference.
		selectComboNode.SetItem = v => combo.SelectedItem = v?.ToString();
	}

	#endregion
}
