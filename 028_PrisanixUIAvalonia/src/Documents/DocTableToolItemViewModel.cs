using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisanix.Database;
using Prisanix.UI.Avalonia.Builder.Form;
using Material.Icons;
using System.Windows.Input;

namespace Prisanix.UI.Avalonia.Documents
{
    // ViewModel элемента панели инструментов документа табличной части:
    // - Разделитель (IsSeparator)
    // - Кнопка с изображением (Image)
    // - Кнопка с иконкой Material Design (IconKind)
    // - Кнопка переключения (IsChecked, IsCheckable)
    public partial class DocTableToolItemViewModel : ObservableObject
    {
        /// <summary>
        /// Both are optional; without a runtime and a parameter name the toggle is not tied to any
        /// form value.
        /// </summary>
        private readonly AvaloniaFormRuntime _runtime;
        private readonly string _checkedParam;
        private bool _suppressCheckedSync;

        public DocTableToolItemViewModel(AvaloniaFormRuntime runtime = null, string checkedParam = null)
        {
            _runtime = runtime;
            _checkedParam = checkedParam;
        }

        // Разделитель
        public bool IsSeparator { get; init; }

        // Подпись кнопки / пункта
        public string Label { get; init; }

        // Растровое изображение
        public Bitmap Image { get; init; }

        // Иконка Material Design (используется только когда Image == null)
        public MaterialIconKind? IconKind { get; init; }

        // Есть растровое изображение
        public bool HasBitmap => Image is not null;
        // Есть иконка MaterialIconKind и нет растрового изображения
        public bool HasIconKind => IconKind.HasValue && Image == null;

        // Показывает, является ли данная кнопка переключателем
        public bool IsCheckable { get; init; }

        // Обычная кнопка (не разделитель и не переключатель)
        public bool ShowPlainButton => !IsSeparator && !IsCheckable;

        // Включает ли кнопка отображать текст
        public bool ShowText { get; init; } = true;

        // Включает ли кнопка отображать изображение (или иконку)
        public bool ShowImage { get; init; } = true;

        [ObservableProperty]
        private bool _isChecked;

        [ObservableProperty]
        private bool _isEnabled = true;

        // Команда кнопки
        public ICommand Command { get; set; }

        /// <summary>
        /// Pulls the form value into IsChecked. Does nothing if no parameter is named, no form
        /// context exists or the context lacks that property.
        /// </summary>
        public void SyncCheckedFromContext()
        {
            if (string.IsNullOrEmpty(_checkedParam) || _runtime?.FormContext == null)
                return;

            if (!_runtime.FormContext.HaveProperty(_checkedParam))
                return;

            var val = DataConverter.ToBoolean(_runtime.FormContext[_checkedParam].GetValue());

            if (val == IsChecked)
                return;

            // The flag stops OnIsCheckedChanged from writing the value just read back into the
            // form context.
            _suppressCheckedSync = true;
            try { IsChecked = val; }
            finally { _suppressCheckedSync = false; }
        }

        /// <summary>
        /// Pushes a user toggle into the form value. A missing property is silently ignored.
        /// </summary>
        partial void OnIsCheckedChanged(bool value)
        {
            if (_suppressCheckedSync || string.IsNullOrEmpty(_checkedParam) || _runtime?.FormContext == null)
                return;

            if (!_runtime.FormContext.HaveProperty(_checkedParam))
                return;

            _runtime.FormContext[_checkedParam].SetValue(value);
        }
    }
}
