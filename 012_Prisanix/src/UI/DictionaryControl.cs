using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;
using System;
using System.Collections.Generic;
using Prisanix;
using System.Xml.Serialization;
using System.Linq.Expressions;

namespace Prisanix.UI
{
    /// <summary>
    /// Метаданные одиночного
    /// элемента управления справочника
    /// </summary>
    [Serializable]
    [ParametrizedAlias("DictionarySingleSelector")]
    public class DictionarySingleSelectorMetadata : ControlMetadata
    {
        /// <inheritdoc />
        protected override void OnLoad()
        {
            // The button flags default to true only when the parameter is missing; an explicit
            // false from the configuration is kept.
            if (!this.HaveParam<DictionarySingleSelectorMetadata, bool>(p => p.ShowSelectButton))
                ShowSelectButton = true;
            if (!this.HaveParam<DictionarySingleSelectorMetadata, bool>(p => p.ShowClearButton))
                ShowClearButton = true;
            // The cast picks the expression-based HaveParam overload for Height, which is declared
            // on a base type, so the check targets the correct parameter key.
            if (!this.HaveParam((Expression<Func<DictionarySingleSelectorMetadata, int>>)(m => m.Height)))
                Height = 22;
            if (!this.HaveParam((Expression<Func<DictionarySingleSelectorMetadata, string>>)(m => m.Margin)))
                Margin = "3";
            // A legacy "FormName" parameter is copied into DictionaryFormName, but only when
            // DictionaryFormName itself is absent; an explicit DictionaryFormName wins.
            if (HaveParam("FormName"))
                if (!this.HaveParam<DictionarySingleSelectorMetadata, string>(p => p.DictionaryFormName))
                    DictionaryFormName = GetParam<string>("FormName");
            // Without a configured status filter the selector shows only items that are not
            // deleted.
            if (!HaveParam(nameof(DictionaryStatus)))
                DictionaryStatus = DictionaryStatusFilter.NotDeleted;
            
            // Autocomplete starts after 3 typed characters unless the configuration sets another
            // length; an explicit 0 is kept as written.
            if (!HaveParam(nameof(CompleteLength)))
                CompleteLength = 3;

            // The base load runs last, after every default on this selector has been filled in.
            base.OnLoad();
        }

        /// <summary>
        /// Минимальное количество набранных символов
        /// для запуска процесса автозаполнения
        /// </summary>
        public int CompleteLength
        {
            get { return GetParameter<int>(nameof(CompleteLength)); }
            set { SetParameter(value, nameof(CompleteLength)); }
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
        /// Имя параметра, который содержит имя сохраняемого состояния
        /// при навигации назад
        /// </summary>
        public string ParamForState
        {
            get { return GetParameter<string>(nameof(ParamForState)); }
            set { SetParameter(value, nameof(ParamForState)); }
        }
        /// <summary>
        /// Текст для области ввода, показываемйы если
        /// значение не выбрано
        /// </summary>
        public string Placeholder
        {
            get { return GetParameter<string>(nameof(Placeholder)); }
            set { SetParameter(value, nameof(Placeholder)); }
        }
        /// <summary>
        /// Имя словаря
        /// </summary>
        public string DictionaryName
        {
            get { return GetParameter<string>(nameof(DictionaryName)); }
            set { SetParameter(value, nameof(DictionaryName)); }
        }
        /// <summary>
        /// Имя формы, отображающей выбор элемента словаря
        /// </summary>
        public string DictionaryFormName
        {
            get { return GetParameter<string>(nameof(DictionaryFormName)); }
            set { SetParameter(value, nameof(DictionaryFormName)); }
        }
        /// <summary>
        /// Имя проекта
        /// </summary>
        public string ServiceName
        {
            get { return GetParameter<string>(nameof(ServiceName)); }
            set { SetParameter(value, nameof(ServiceName)); }
        }
        /// <summary>
        /// Имя сервиса
        /// </summary>
        public string MethodName
        {
            get { return GetParameter<string>(nameof(MethodName)); }
            set { SetParameter(value, nameof(MethodName)); }
        }
        /// <summary>
        /// Вид выводимых элеметов справочника
        /// </summary>
        public DictionaryStatusFilter DictionaryStatus
        {
            // DictionaryStatus and DictionaryType are two independent filters on the listed items.
            get { return GetParameter<DictionaryStatusFilter>(nameof(DictionaryStatus)); }
            set { SetParameter(value, nameof(DictionaryStatus)); }
        }
        /// <summary>
        /// Вид выводимых элеметов справочника
        /// </summary>
        public DictionaryTypeFilter DictionaryType
        {
            get { return GetParameter<DictionaryTypeFilter>(nameof(DictionaryType)); }
            set { SetParameter(value, nameof(DictionaryType)); }
        }
        /// <summary>
        /// Не выбирать значение первого (только) найденного элемента, если средство автозаполнения поиска останется с фокусом ввода
        /// </summary>
        public bool SkipLostFocusSelection
        {
            get { return GetParameter<bool>(nameof(SkipLostFocusSelection)); }
            set { SetParameter(value, nameof(SkipLostFocusSelection)); }
        }
        /// <summary>
        /// Отображать кнопку открытия редактирования
        /// </summary>
        public bool ShowOpenButton
        {
            get { return GetParameter<bool>(nameof(ShowOpenButton)); }
            set { SetParameter(value, nameof(ShowOpenButton)); }
        }
        /// <summary>
        /// Отображать кнопку очистки
        /// </summary>
        public bool ShowClearButton
        {
            get { return GetParameter<bool>(nameof(ShowClearButton)); }
            set { SetParameter(value, nameof(ShowClearButton)); }
        }
        /// <summary>
        /// Отображать кнопку выбора
        /// </summary>
        public bool ShowSelectButton
        {
            get { return GetParameter<bool>(nameof(ShowSelectButton)); }
            set { SetParameter(value, nameof(ShowSelectButton)); }
        }

        /// <summary>
        /// Отображать только физически удаленные
        /// </summary>
        public bool SelectMode
        {
            // SelectMode is read as a plain bool, and an unset value reads as false.
            get { return GetParameter<bool>(nameof(SelectMode)); }
            set { SetParameter(value, nameof(SelectMode)); }
        }

        /// <summary>
        /// Поля условия фильтрации списка
        /// </summary>
        public IEnumerable<DictionaryListFilterField> Filter
        {
            // Filter conditions are child objects of type DictionaryListFilterField; an empty
            // sequence means no extra filter conditions.
            get { return GetChildren<DictionaryListFilterField>(); }
        }

    }
    /// <summary>
    /// Метаданные множественного элемента
    /// управления справочника
    /// </summary>
    [Serializable]
    [ParametrizedAlias("DictionaryMultiSelector")]
    public class DictionaryMultiSelectorMetadata : ControlMetadata
    {
        /// <summary>
        /// Выбранные значения
        /// </summary>
        public string Value
        {
            // No defaults are filled for the multi selector on load, so unset flags read as false
            // and unset strings as null.
            get { return GetParameter<string>(nameof(Value)); }
            set { SetParameter(value, nameof(Value)); }
        }
        /// <summary>
        /// Имя словаря
        /// </summary>
        public string DictionaryName
        {
            get { return GetParameter<string>(nameof(DictionaryName)); }
            set { SetParameter(value, nameof(DictionaryName)); }
        }
        /// <summary>
        /// Имя формы, отображающей выбор элементов справочника
        /// </summary>
        public string DictionaryFormName
        {
            get { return GetParameter<string>(nameof(DictionaryFormName)); }
            set { SetParameter(value, nameof(DictionaryFormName)); }
        }
        /// <summary>
        /// Вид выводимых элеметов справочника
        /// </summary>
        public DictionaryStatusFilter DictionaryStatus
        {
            get { return GetParameter<DictionaryStatusFilter>(nameof(DictionaryStatus)); }
            set { SetParameter(value, nameof(DictionaryStatus)); }
        }
        /// <summary>
        /// Вид выводимых элеметов справочника
        /// </summary>
        public DictionaryTypeFilter DictionaryType
        {
            get { return GetParameter<DictionaryTypeFilter>(nameof(DictionaryType)); }
            set { SetParameter(value, nameof(DictionaryType)); }
        }
        /// <summary>
        /// Поля условия фильтрации списка
        /// </summary>
        public IEnumerable<DictionaryListFilterField> Filter
        {
            get { return GetChildren<DictionaryListFilterField>(); }
        }        
    }
    /// <summary>
    /// Поле(колонка таблицы) формы просмотра списка словаря
    /// </summary>
    [Serializable]
    public class DictionaryListField : GridViewColumnMetadata
    {
        /// <inheritdoc />
        protected override void OnLoad()
        {
            // The base load runs first, and then ReadOnly and NewRow are overwritten, so list
            // fields are always read-only and never start a new row, whatever the configuration
            // says.
            base.OnLoad();
            ReadOnly = true;
            NewRow = false;
        }
        /// <summary>
        /// Отображать диалог первоначального заполнения фильтра 
        /// для этого поля данных
        /// </summary>
        public bool CanFilterDialog
        {
            get { return GetParameter<bool>(nameof(CanFilterDialog)); }
            set { SetParameter(value, nameof(CanFilterDialog)); }
        }
    }

    /// <summary>
    /// Метаданные колонки, отображающей значки разрешенного состояния элементов справочника
    /// </summary>
    [Serializable]
    [ParametrizedAlias("DictionaryStatusField")]
    public class StatusDictionaryListField : DictionaryListField
    {
        /// <summary>
        /// Имя поля, которое содержит признак групповой операции над строкой
        /// </summary>
        public string IsGoupFieldName
        {
            get { return GetParameter<string>(nameof(IsGoupFieldName)); }
            set { SetParameter(value, nameof(IsGoupFieldName)); }
        }
        /// <summary>
        /// Имя поля, которое содержит информацию о физическом удалении строки
        /// </summary>
        public string DeletedFieldName
        {
            get { return GetParameter<string>(nameof(DeletedFieldName)); }
            set { SetParameter(value, nameof(DeletedFieldName)); }
        }
        /// <inheritdoc />
        protected override void OnLoad()
        {
            // Type is forced to Domain after the base load, replacing any configured type for the
            // status column.
            base.OnLoad();
            Type = FieldTypeId.Domain;
        }
    }
    /// <summary>
    /// Метаданные поля фильтрации списка словаря
    /// </summary>
    [Serializable]
    public class DictionaryListFilterField : ParametrizedObject
    {
        /// <summary>
        /// Имя поля
        /// </summary>
        public string FieldName
        {
            get { return GetParameter<string>(nameof(FieldName)); }
            set { SetParameter(value, nameof(FieldName)); }
        }
        /// <summary>
        /// Сравнение
        /// </summary>
        public WhereOperation Operation
        {
            get { return GetParameter<WhereOperation>(nameof(Operation)); }
            set { SetParameter(value, nameof(Operation)); }
        }
        /// <summary>
        /// Значение
        /// </summary>
        public object Value
        {
            // Value is an object so it can hold a comparison value of any type for the chosen
            // WhereOperation.
            get { return GetParameter<object>(nameof(Value)); }
            set { SetParameter(value, nameof(Value)); }
        }
    }
    /// <summary>
    /// Метаданные поля инициализации формы (окна) списка элементов справочника
    /// </summary>
    [Serializable]
    public class DictionaryListInitField : ParametrizedObject
    {
        /// <summary>
        /// Имя поля данных
        /// </summary>
        public string FieldName
        {
            get { return GetParameter<string>(nameof(FieldName)); }
            set { SetParameter(value, nameof(FieldName)); }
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
    /// <summary>
    /// Метаданные шаблона фильтра списка
    /// </summary>
    [Serializable]
    public class DictionaryFilterTemplate : ParametrizedObject
    {
        /// <summary>
        /// Имя шаблона
        /// </summary>
        public string Name
        {
            get { return GetParameter<string>(nameof(Name)); }
            set { SetParameter(value, nameof(Name)); }
        }
        /// <summary>
        /// Условия фильтрации
        /// </summary>
        public IEnumerable<DictionaryListFilterField> Fields
        {
            // A template's conditions are its child filter fields, and their order is the child
            // order.
            get { return GetChildren<DictionaryListFilterField>(); }
        }
    }
    /// <summary>
    /// Контейнер шаблонов фильтра списка
    /// </summary>
    [Serializable]
    public class DictionaryTemplateContainer : ParametrizedObject
    {
        /// <summary>
        /// Имя последнего применного шаблона
        /// </summary>
        public string LastTemplateName
        {
            get { return GetParameter<string>(nameof(LastTemplateName)); }
            set { SetParameter(value, nameof(LastTemplateName)); }
        }
        /// <summary>
        /// Шаблоны
        /// </summary>
        public IEnumerable<DictionaryFilterTemplate> Templates
        {
            get { return GetChildren<DictionaryFilterTemplate>(); }
        }
    }
    /// <summary>
    /// Метаданные блока информации, отображаемого в подвале
    /// по выбранной строке справочника
    /// </summary>
    [Serializable]
    public class DictionaryListDetails : ParametrizedObject
    {
        /// <inheritdoc />
        protected override void OnLoad()
        {
            // The base load runs first here, and the defaults are applied afterwards: a height of
            // 50 and the left side.
            base.OnLoad();
            if (!HaveParam(nameof(Height)))
                Height = 50;
            if (!HaveParam(nameof(Side)))
                Side = "Left";
        }
        /// <summary>
        /// Сторона окна приложения для привязки области информации справочника
        /// </summary>
        public string Side
        {
            get { return GetParameter<string>(nameof(Side)); }
            set { SetParameter(value, nameof(Side)); }
        }
        /// <summary>
        /// Имя проекта для выполнения запроса данных о записи(детали)
        /// по выбранной записи из основного компактного списка
        /// </summary>
        public string ServiceName
        {
            get { return GetParameter<string>(nameof(ServiceName)); }
            set { SetParameter(value, nameof(ServiceName)); }
        }
        /// <summary>
        /// Имя сервиса для выполнения запроса данных о записи 
        /// по выбранной записи из основного компактного списка
        /// </summary>
        public string MethodName
        {
            get { return GetParameter<string>(nameof(MethodName)); }
            set { SetParameter(value, nameof(MethodName)); }
        }
        /// <summary>
        /// Высота блока в пикселях
        /// </summary>
        public int Height
        {
            get { return GetParameter<int>(nameof(Height)); }
            set { SetParameter(value, nameof(Height)); }
        }
        /// <summary>
        /// Поля
        /// </summary>
        public IEnumerable<DictionaryListField> Fields
        {
            get { return GetChildren<DictionaryListField>(); }
        }
    }
    /// <summary>
    /// Метаданные отображения списка элементов 
    /// одного из основных типов справочников
    /// </summary>
    [Serializable]
    public class BaseDictionaryListControlMetadata : ControlMetadata
    {
        /// <inheritdoc />
        protected override void OnLoad()
        {
            base.OnLoad();
            if (string.IsNullOrEmpty(ServiceName) && string.IsNullOrEmpty(MethodName))
            {
                // The data source defaults to System.GetDictionaryListData only when both names
                // are empty; if only one is given, the other stays empty.
                ServiceName = nameof(System);
                MethodName = "GetDictionaryListData";
            }
            // CurrentName falls back to "Current" when it is null or empty, so other controls
            // always have a name to bind the selected item.
            if (string.IsNullOrEmpty(CurrentName))
                CurrentName = "Current";
        }

        /// <summary>
        /// Имя словаря
        /// </summary>
        public string DictionaryName
        {
            get { return GetParameter<string>(nameof(DictionaryName)); }
            set { SetParameter(value, nameof(DictionaryName)); }
        }
        /// <summary>
        /// Имя(служебное) проекта
        /// выполнения запроса получения данных
        /// о списке элементов данного справочника
        /// </summary>
        public string ServiceName
        {
            get { return GetParameter<string>(nameof(ServiceName)); }
            set { SetParameter(value, nameof(ServiceName)); }
        }
        /// <summary>
        /// Имя сервиса выполнения запроса получения данных
        /// о списке элементов данного справочника
        /// </summary>
        /// <example>GetDictionaryListData</example>
        public string MethodName
        {
            get { return GetParameter<string>(nameof(MethodName)); }
            set { SetParameter(value, nameof(MethodName)); }
        }
        /// <summary>
        /// Имя(служебное) проекта
        /// выполнения запроса получения данных
        /// о списке элементов данного справочника
        /// </summary>
        public string SearchServiceName
        {
            get { return GetParameter<string>(nameof(SearchServiceName)); }
            set { SetParameter(value, nameof(SearchServiceName)); }
        }
        /// <summary>
        /// Имя сервиса выполнения запроса получения данных
        /// о выбранном элементе данного справочника
        /// </summary>
        public string SearchMethodName
        {
            get { return GetParameter<string>(nameof(SearchMethodName)); }
            set { SetParameter(value, nameof(SearchMethodName)); }
        }
        /// <summary>
        /// Имя выбранного элемента данных для передачи значений в другие
        /// элементы управления формы
        /// </summary>
        public string CurrentName
        {
            get { return GetParameter<string>(nameof(CurrentName)); }
            set { SetParameter(value, nameof(CurrentName)); }
        }
        /// <summary>
        /// Имя поля, по которому будет выполнять первоначальная сортировка списка элементов
        /// </summary>
        public string InitSortField
        {
            get { return GetParameter<string>(nameof(InitSortField)); }
            set { SetParameter(value, nameof(InitSortField)); }
        }
        /// <summary>
        /// Выполнять первоначальная сортировка имена поля InitSortField по возрастанию
        /// </summary>
        public bool InitSortAsc
        {
            get { return GetParameter<bool>(nameof(InitSortAsc)); }
            set { SetParameter(value, nameof(InitSortAsc)); }
        }
        /// <summary>
        /// Поля, в которых будет выполнять поиск по фильтру запроса данных
        /// </summary>
        public IEnumerable<DictionaryListField> Fields
        {
            // Fields, Filter and Inits are filtered by child type from the same collection of
            // child objects.
            get { return GetChildren<DictionaryListField>(); }
        }
        /// <summary>
        /// Условия фильтрации списка
        /// </summary>
        public IEnumerable<DictionaryListFilterField> Filter
        {
            get { return GetChildren<DictionaryListFilterField>(); }
        }
        /// <summary>
        /// Условия инициализации формы редактора
        /// </summary>
        public IEnumerable<DictionaryListInitField> Inits
        {
            get { return GetChildren<DictionaryListInitField>(); }
        }
    }

    /// <summary>
    /// Метаданные отображения списка элементов 
    /// материализованного справочника (обычный и иерархический)
    /// </summary>
    [Serializable]
    [ParametrizedAlias("DictionaryListControl")]
    public class DictionaryListControlMetadata : BaseDictionaryListControlMetadata
    {
        /// <summary>
        /// Отображать список с иерархией
        /// </summary>
        public bool ShowTree
        {
            get { return GetParameter<bool>(nameof(ShowTree)); }
            set { SetParameter(value, nameof(ShowTree)); }
        }
        /// <summary>
        /// Всегда открывать в форме окна
        /// </summary>
        public bool OpenModal
        {
            get { return GetParameter<bool>(nameof(OpenModal)); }
            set { SetParameter(value, nameof(OpenModal)); }
        }
        /// <summary>
        /// Имя поля, в котором хранится код цвета для фона строки.
        /// Используется как служебное
        /// </summary>
        public string RowBackgroundColorField
        {
            get { return GetParameter<string>(nameof(RowBackgroundColorField)); }
            set { SetParameter(value, nameof(RowBackgroundColorField)); }
        }
        /// <summary>
        /// Управляющие кнопки окна
        /// </summary>
        public IEnumerable<ToolItemMetadata> ToolItems
        {
            get { return GetChildren<ToolItemMetadata>(); }
        }
        /// <summary>
        /// Условия отображения информации под основным списком
        /// по выбранной записи
        /// </summary>
        public IEnumerable<DictionaryListDetails> Details
        {
            get { return GetChildren<DictionaryListDetails>(); }
        }
        /// <summary>
        /// Возможные варианты запроса ввода новой строки
        /// </summary>
        public IEnumerable<AddSequenceMetadata> AddSequences
        {
            get { return GetChildren<AddSequenceMetadata>(); }
        }
    }
    /// <summary>
    /// Метаданные отображения уплотненного списка элементов 
    /// материализованного справочника (обычный и иерархический)
    /// </summary>
    [Serializable]
    [ParametrizedAlias("DictionaryListTouchControl")]
    public class DictionaryListTouchControlMetadata : BaseDictionaryListControlMetadata
    {
        /// <inheritdoc />
        protected override void OnLoad()
        {
            base.OnLoad();
            // The touch list shows only items that are not deleted unless a status filter is
            // configured.
            if (!HaveParam(nameof(DictionaryStatus)))
                DictionaryStatus = DictionaryStatusFilter.NotDeleted;
        }
        /// <summary>
        /// Основная клавиша быстрого выбора
        /// из верхней части клавиатуры
        /// </summary>
        public string KeyModifier
        {
            get { return GetParameter<string>(nameof(KeyModifier)); }
            set { SetParameter(value, nameof(KeyModifier)); }
        }
        /// <summary>
        /// Ширина плитки
        /// </summary>
        public int TileWidth
        {
            get { return GetParameter<int>(nameof(TileWidth)); }
            set { SetParameter(value, nameof(TileWidth)); }
        }
        /// <summary>
        /// Высота плитки
        /// </summary>
        public int TileHeight
        {
            get { return GetParameter<int>(nameof(TileHeight)); }
            set { SetParameter(value, nameof(TileHeight)); }
        }
        /// <summary>
        /// Вид выводимых элеметов справочника
        /// </summary>
        public DictionaryStatusFilter DictionaryStatus
        {
            get { return GetParameter<DictionaryStatusFilter>(nameof(DictionaryStatus)); }
            set { SetParameter(value, nameof(DictionaryStatus)); }
        }
        /// <summary>
        /// Вид выводимых элеметов справочника
        /// </summary>
        public DictionaryTypeFilter DictionaryType
        {
            get { return GetParameter<DictionaryTypeFilter>(nameof(DictionaryType)); }
            set { SetParameter(value, nameof(DictionaryType)); }
        }
        /// <summary>
        /// Изначально выбранный элемент
        /// в списке
        /// </summary>
        public string Value
        {
            get { return GetParameter<string>(nameof(Value)); }
            set { SetParameter(value, nameof(Value)); }
        }
        /// <summary>
        /// Если установлен быстрый выбор значений тем клавиш,
        /// назначенных на верхние и нижние кнопки циферной панели клавиатуры,
        /// то для не указанных в этом параметре элементов будет использована последовательность средних кнопок
        /// </summary>
        public string FixedCodes
        {
            // FixedCodes assigns quick-select keys to the items listed in it; the remaining items
            // take the middle keys in sequence.
            get { return GetParameter<string>(nameof(FixedCodes)); }
            set { SetParameter(value, nameof(FixedCodes)); }
        }
    }


    /// <summary>
    /// Метаданные формы элемента справочника нового типа с фиксированными реквизитами
    /// </summary>
    [Serializable]
    [ParametrizedAlias("DictionaryForm")]
    public class DictionaryFormMetadata : FormMetadata
    {
        /// <inheritdoc />
        protected override void OnLoad()
        {
            base.OnLoad();
            // Type defaults to All, and it is set before the name is derived so that the derived
            // name includes it.
            if (!this.HaveParam<DictionaryFormMetadata, DictionaryType>(p => p.Type))
                Type = DictionaryType.All;
            // The derived name joins the dictionary name and the type name; for example "Units"
            // with All gives "UnitsAll". A null DictionaryName adds nothing, giving just the type
            // name.
            if (!this.HaveParam<DictionaryFormMetadata, string>(p => p.Name))
                Name = DictionaryName + Type.ToString();
        }

        /// <summary>
        /// Имя словаря
        /// </summary>
        public string DictionaryName
        {
            get { return GetParameter<string>(nameof(DictionaryName)); }
            set { SetParameter(value, nameof(DictionaryName)); }
        }
        /// <summary>
        /// Тип отображаемого речеквизита
        /// </summary>
        public DictionaryType Type
        {
            get { return GetParameter<DictionaryType>(nameof(Type)); }
            set { SetParameter(value, nameof(Type)); }
        }
    }
    /// <summary>
    /// Метаданные формы списка элементов справочника
    /// </summary>
    [Serializable]
    [ParametrizedAlias("DictionaryListForm")]
    public class DictionaryListFormMetadata : FormMetadata
    {
        /// <inheritdoc />
        protected override void OnLoad()
        {
            base.OnLoad();
            // The form name falls back to the dictionary name when absent; if DictionaryName is
            // also unset, Name is set to null.
            if (!HaveParam(nameof(Name)))
                Name = DictionaryName;
        }

        /// <summary>
        /// Имя словаря
        /// </summary>
        public string DictionaryName
        {
            get { return GetParameter<string>(nameof(DictionaryName)); }
            set { SetParameter(value, nameof(DictionaryName)); }
        }

        /// <summary>
        /// Создает форму со списком элементов данного словаря со стандартной конфигурацией
        /// </summary>
        /// <param name="dictionaryName"></param>
        /// <returns></returns>
        public static DictionaryListFormMetadata CreateDefault(string dictionaryName)
        {
            var form = new DictionaryListFormMetadata()
            {
                DictionaryName = dictionaryName,
                Name = dictionaryName
            };
            // The list control gets no service names here; they default to
            // System.GetDictionaryListData when InitLoad runs.
            var view = new DictionaryListControlMetadata()
            {
                DictionaryName = dictionaryName
            };
            // The view is attached to the form before its columns are added; the columns go
            // straight into the view's ChildObjects.
            form.AddChild(view);
            // The status column is added first, so it appears first, ahead of Code and Name.
            view.ChildObjects.Add(new StatusDictionaryListField());
            // Code is a 70-wide Int32 column; its label is a resource key beginning with '#', not
            // display text.
            view.ChildObjects.Add(new DictionaryListField()
            {
                Name = "Code",
                Label = "#SystemFields/Code",
                Width = 70,
                Type = FieldTypeId.Int32
            });
            view.ChildObjects.Add(new DictionaryListField()
            {
                Name = "Name",
                Label = "#Name"
            });
            // InitLoad is called last so that the OnLoad defaults apply to the whole assembled
            // tree, including ReadOnly on the fields and Type on the status column.
            form.InitLoad();
            return form;
        }
    }

    /// <summary>
    /// Метаданные действия, выполняей для 
    /// ввода новой строки в компактном списке элементов справочника
    /// </summary>
    [Serializable]
    [ParametrizedAlias("AddSequence")]
    public class AddSequenceMetadata : ParametrizedObject
    {
        /// <summary>
        /// Выполнять ввод данных из ячейки буфера обмена Clipboard
        /// или файла Excel загруженного по HTTP API
        /// </summary>
        public bool FromExcel
        {
            get { return GetParameter<bool>(nameof(FromExcel)); }
            set { SetParameter(value, nameof(FromExcel)); }
        }
        /// <summary>
        /// Использовать по умолчанию
        /// </summary>
        public bool IsDefault
        {
            get { return GetParameter<bool>(nameof(IsDefault)); }
            set { SetParameter(value, nameof(IsDefault)); }
        }
        /// <summary>
        /// Использовать в качестве источника автозаполнения текст,
        /// находящийся в буфере обмена
        /// </summary>
        public bool IsClipboard
        {
            get { return GetParameter<bool>(nameof(IsClipboard)); }
            set { SetParameter(value, nameof(IsClipboard)); }
        }
        /// <summary>
        /// Параметры для вызова метода расширения
        /// </summary>
        public string Param
        {
            get { return GetParameter<string>(nameof(Param)); }
            set { SetParameter(value, nameof(Param)); }
        }
        /// <summary>
        /// Имя действия
        /// </summary>
        public string Name
        {
            get { return GetParameter<string>(nameof(Name)); }
            set { SetParameter(value, nameof(Name)); }
        }
        /// <summary>
        /// Служебное имя значка
        /// </summary>
        public string Image
        {
            get { return GetParameter<string>(nameof(Image)); }
            set { SetParameter(value, nameof(Image)); }
        }
        /// <summary>
        /// Служебное имя параметра доступности действия
        /// "true" - доступно, иначе недоступно
        /// </summary>
        public string Enabled
        {
            // Enabled is the name of a parameter, not a bool; the action is available only when
            // that parameter equals "true".
            get { return GetParameter<string>(nameof(Enabled)); }
            set { SetParameter(value, nameof(Enabled)); }
        }
        /// <summary>
        /// Признак, что действие вызывает окно или другое действие
        /// </summary>
        public bool IsFast
        {
            get { return GetParameter<bool>(nameof(IsFast)); }
            set { SetParameter(value, nameof(IsFast)); }
        }
        /// <summary>
        /// Метаданные. Имя словаря (перечисления) для ввода новой строки
        /// </summary>
        public string DictionaryName
        {
            get { return GetParameter<string>(nameof(DictionaryName)); }
            set { SetParameter(value, nameof(DictionaryName)); }
        }
        /// <summary>
        /// Метаданные. Вид выводимых элеметов справочника
        /// </summary>
        public DictionaryTypeFilter DictionaryType
        {
            get { return GetParameter<DictionaryTypeFilter>(nameof(DictionaryType)); }
            set { SetParameter(value, nameof(DictionaryType)); }
        }
        /// <summary>
        /// Имя(служебное) проекта для выполнения запроса ввода новой строки
        /// </summary>
        public string ServiceName
        {
            get { return GetParameter<string>(nameof(ServiceName)); }
            set { SetParameter(value, nameof(ServiceName)); }
        }
        /// <summary>
        /// Имя сервиса для выполнения запроса ввода новой строки
        /// </summary>
        public string MethodName
        {
            get { return GetParameter<string>(nameof(MethodName)); }
            set { SetParameter(value, nameof(MethodName)); }
        }

        /// <summary>
        /// Метаданные действий
        /// </summary>
        public IEnumerable<ActionMetadata> Actions
        {
            // Actions are the child objects of type ActionMetadata and run in child order.
            get { return GetChildren<ActionMetadata>(); }
        }
    }

    /// <summary>
    /// Метаданные колонки редактируемого реквизита табличной части документа
    /// </summary>
    [Serializable]
    public class DocTablePartField : GridViewColumnMetadata
    {
        /// <summary>
        /// Имя текущего объекта. Используется для расчетов
        /// </summary>
        public string CurrentName
        {
            // CurrentName names the current object used for calculations on this table part
            // column.
            get { return GetParameter<string>(nameof(CurrentName)); }
            set { SetParameter(value, nameof(CurrentName)); }
        }
    }
}
