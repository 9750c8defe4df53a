using Prisanix.Core;
using System.Collections.Generic;
using Prisanix;
using System.Xml.Serialization;
using System;
using System.Linq.Expressions;

namespace Prisanix.UI
{
    /// <summary>
    /// Метаданные элемента управления 
    /// выбора одного значения из списка
    /// </summary>
    [Serializable]
    [ParametrizedAlias("ComboBox")]
    public class ComboBoxMetadata : ControlMetadata
    {
        /// <inheritdoc />
        protected override void OnLoad()
        {
            // Defaults are filled only for parameters the configuration left out, so an explicit
            // Height or Margin, including zero or an empty string, is kept as written.
            if (!HaveParam(nameof(Height)))
                Height = 20;
            // A margin given as a string such as "2 4" is used when none is configured.
            if (!HaveParam(nameof(Margin)))
                Margin = "2 4";
            // The defaults are set before the base load runs, so the base class already sees
            // Height and Margin filled in.
            base.OnLoad();
        }

        /// <summary>
        /// Имя словаря из которого загружаются элементы
        /// </summary>
        public string DomainName
        {
            get { return GetParameter<string>(nameof(DomainName)); }
            set { SetParameter(value, nameof(DomainName)); }
        }
        /// <summary>
        /// Имя перечисления из которого загружаются элементы
        /// </summary>
        public string DictionaryName
        {
            get { return GetParameter<string>(nameof(DictionaryName)); }
            set { SetParameter(value, nameof(DictionaryName)); }
        }
        /// <summary>
        /// Необходимо использовать только элементы отмеченные как "Для комбобоксов/списков"
        /// </summary>
        public bool IsComPorstList
        {
            // The parameter key is the property name as spelled here; renaming the property
            // changes the key and stored configurations stop matching it.
            get { return GetParameter<bool>(nameof(IsComPorstList)); }
            set { SetParameter(value, nameof(IsComPorstList)); }
        }
        /// <summary>
        /// Элементы в виде строки. Для значения используется разделитель /
        /// </summary>
        /// <example>
        /// значение1/Текст 1;значение2/Текст 2
        /// </example>
        public string Items
        {
            // Items is a plain string; for example "1/One;2/Two" holds two entries, separated by
            // ';', with value and text split by '/'.
            get { return GetParameter<string>(nameof(Items)); }
            set { SetParameter(value, nameof(Items)); }
        }

        /// <summary>
        /// Выбранное значение
        /// </summary>
        public string Value
        {
            get { return GetParameter<string>(nameof(Value)); }
            set { SetParameter(value, nameof(Value)); }
        }
        /// <summary>
        /// Индекс выбранного элемента
        /// </summary>
        public string SelectedIndex
        {
            // SelectedIndex is stored as a string, not a number, so it can be left unset or hold a
            // value that is resolved later.
            get { return GetParameter<string>(nameof(SelectedIndex)); }
            set { SetParameter(value, nameof(SelectedIndex)); }
        }
        /// <summary>
        /// Элементы из конфигурации
        /// </summary>
        public IEnumerable<ComboBoxItemMetadata> ChildItems
        {
            // Child items come from the child objects of type ComboBoxItemMetadata, separate from
            // the Items string; both sources can be configured at once.
            get { return GetChildren<ComboBoxItemMetadata>(); }
        }

    }
    /// <summary>
    /// Метаданные элемента списка 
    /// элемента управления типа комбобокс
    /// </summary>
    [Serializable]
    [ParametrizedAlias("ComboBoxItem")]
    public class ComboBoxItemMetadata : ParametrizedObject
    {
        /// <summary>
        /// Имя - видимый текст
        /// </summary>
        public string Name
        {
            get { return GetParameter<string>(nameof(Name)); }
            set { SetParameter(value, nameof(Name)); }
        }
        /// <summary>
        /// Значение
        /// </summary>
        public string Value
        {
            get { return GetParameter<string>(nameof(Value)); }
            set { SetParameter(value, nameof(Value)); }
        }

    }
}
