using System;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Prisanix.UI.Avalonia.Grid;

namespace Prisanix.UI.Avalonia.Documents
{
    /// <summary>
    /// Avalonia-представление <see cref="DocumentFormViewModel"/>. Отображает панель
    /// инструментов документа (номер, дата, действия), кнопки записи, проведения и печати,
    /// а также содержимое формы документа.
    /// </summary>
    public partial class DocumentFormView : UserControl
    {
        private AvaloniaDateTimeEditor? _dateEditor;
        private bool _suppressDateSync;
        private DocumentFormViewModel? _baselineVm;

        public DocumentFormView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
            AttachedToVisualTree += (_, _) =>
            {
                // This runs on every attach to the visual tree, so re-attaching schedules both
                // again.
                ScheduleDirtyBaselineReset();
                ScheduleInitialFocus();
            };
        }

        /// <summary>
        /// После открытия формы ставит фокус в первый доступный для ввода элемент (с задержкой,
        /// чтобы фокус встал после того, как визуал сформирован).
        /// </summary>
        private void ScheduleInitialFocus()
        {
            if (DataContext is not DocumentFormViewModel vm) return;
            Dispatcher.UIThread.Post(() => vm.Runtime.ScheduleActivateFirstControl(50),
                DispatcherPriority.Loaded);
        }

        private void ScheduleDirtyBaselineReset()
        {
            Dispatcher.UIThread.Post(async () =>
            {
                // Runs at Loaded priority and then waits 250 ms, so values pushed during load (the
                // date editor, SyncNumberFromDocument) are in place before the dirty baseline is
                // taken. DataContext is read again after the wait because it may have changed.
                // The baseline is taken only once per view model, so re-attaching keeps edits dirty.
                await System.Threading.Tasks.Task.Delay(250);
                if (DataContext is DocumentFormViewModel vm && !ReferenceEquals(vm, _baselineVm))
                {
                    _baselineVm = vm;
                    vm.ResetDirtyBaseline();
                }
            }, DispatcherPriority.Loaded);
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            EnsureDateEditor();
            RebuildPrintButton();
            // SetVisual runs both here and on DataContext change because the view model may arrive
            // before or after Loaded.
            if (DataContext is DocumentFormViewModel vm)
            {
                vm.SetVisual(this);
                vm.SyncNumberFromDocument();
                RebuildPropertiesFlyout(vm);
            }
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is DocumentFormViewModel vm)
            {
                vm.SetVisual(this);
                RebuildPropertiesFlyout(vm);
            }
            EnsureDateEditor();
            SyncDateFromViewModel();
            RebuildPrintButton();
        }

        /// <summary>
        /// SplitButton «Свойства»: каждый пункт копирует системное имя поля документа в буфер.
        /// </summary>
        private void RebuildPropertiesFlyout(DocumentFormViewModel vm)
        {
            if (PropertiesSplitButton is null || vm is null) return;

            // A new menu replaces the old one, and its handlers capture this view model.
            var flyout = new MenuFlyout();
            foreach (var fieldName in vm.PropertyFieldNames)
            {
                var item = new MenuItem { Header = fieldName };
                item.Click += (_, _) =>
                {
                    // Execute is called directly, so CanExecute is checked here.
                    if (vm.CopyPropertyNameCommand.CanExecute(fieldName))
                    {
                        vm.CopyPropertyNameCommand.Execute(fieldName);
                    }
                };
                flyout.Items.Add(item);
            }

            PropertiesSplitButton.Flyout = flyout;
        }

        /// <summary>
        /// Кнопка «Печать»: при одной печатной форме сразу выполняет её печать,
        /// при нескольких открывает меню с пунктами <see cref="DocumentPrintFormItem"/>.
        /// </summary>
        private void RebuildPrintButton()
        {
            if (PrintButton is null || DataContext is not DocumentFormViewModel vm)
                return;

            // This runs on every load and DataContext change, so any command or menu left from an
            // earlier view model is cleared first.
            PrintButton.Command = null;
            PrintButton.CommandParameter = null;
            PrintButton.Flyout = null;

            if (!vm.CanPrint)
                return;

            // With exactly one form, the button prints directly and shows no menu.
            if (vm.PrintForms.Count == 1)
            {
                PrintButton.Command = vm.PrintFormCommand;
                PrintButton.CommandParameter = vm.PrintForms[0].Metadata;
                return;
            }

            var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            foreach (var item in vm.PrintForms)
            {
                flyout.Items.Add(new MenuItem
                {
                    Header = item.Label,
                    Command = vm.PrintFormCommand,
                    CommandParameter = item.Metadata
                });
            }

            PrintButton.Flyout = flyout;
        }

        /// <summary>
        /// Один раз встраивает <see cref="AvaloniaDateTimeEditor"/> в обёртку
        /// <see cref="DateEditorHost"/>.
        /// </summary>
        private void EnsureDateEditor()
        {
            if (_dateEditor is not null || DateEditorHost is null)
            {
                return;
            }

            // The editor is created only once per view. Before a view model is set it starts at
            // the current time, and SyncDateFromViewModel overwrites that later.
            _dateEditor = new AvaloniaDateTimeEditor(
                (DataContext as DocumentFormViewModel)?.DocDateTime ?? DateTime.Now,
                "dd.MM.yyyy HH:mm:ss")
            {
                MinWidth = 280,
                MinHeight = 24
            };
            _dateEditor.ValueChanged += (_, _) =>
            {
                if (_suppressDateSync)
                {
                    return;
                }
                if (DataContext is DocumentFormViewModel vm)
                {
                    var newVal = _dateEditor.GetValue();
                    // A null result from the editor leaves DocDateTime unchanged.
                    if (newVal is not null)
                    {
                        vm.DocDateTime = newVal.Value;
                    }
                }
            };

            DateEditorHost!.Child = _dateEditor;

            // Подписываемся на изменения даты и доступности её редактирования в модели.
            if (DataContext is DocumentFormViewModel newVm)
            {
                newVm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(DocumentFormViewModel.DocDateTime) ||
                        args.PropertyName == nameof(DocumentFormViewModel.CanEditDate))
                    {
                        SyncDateFromViewModel();
                    }
                };
            }
        }

        private void SyncDateFromViewModel()
        {
            if (_dateEditor is null || DataContext is not DocumentFormViewModel vm)
            {
                return;
            }
            // The flag makes the editor's ValueChanged, raised by SetValue below, return early
            // instead of writing the same date back into the view model and re-raising
            // PropertyChanged. The finally block clears it even if SetValue throws.
            _suppressDateSync = true;
            try
            {
                _dateEditor.SetValue(vm.DocDateTime);
                _dateEditor.IsEnabled = vm.CanEditDate;
            }
            finally
            {
                _suppressDateSync = false;
            }
        }
    }
}
