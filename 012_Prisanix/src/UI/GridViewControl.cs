using Prisanix.Core;
using System.Collections.Generic;
using Prisanix;
using System.Xml.Serialization;
using Prisanix.Metadata.Fields;
using System;
using System.Linq.Expressions;

namespace Prisanix.UI
{
    /// <summary>
    /// Метаданные колонки плиточного элемента просмотра 
    /// </summary>
    [Serializable]
    [ParametrizedAlias("GridViewColumn")]
    public class GridViewColumnMetadata : GridViewColumnStyleMetadata, IStyled
    {
        /// <summary>
        /// От этого поля начинается новая строка
        /// </summary>
        public bool NewRow
        {
            // Layout flags default to false when absent, because a missing bool parameter reads as
            // its default value.
            get { return GetParameter<bool>(nameof(NewRow)); }
            set { SetParameter(value, nameof(NewRow)); }
        }
        /// <summary>
        /// Это первое поле в строке
        /// </summary>
        public bool StartColumn
        {
            get { return GetParameter<bool>(nameof(StartColumn)); }
            set { SetParameter(value, nameof(StartColumn)); }
        }
        /// <summary>
        /// Только для чтения. Редактирование не возможно
        /// </summary>
        public bool ReadOnly
        {
            // ReadOnly is forced to true by list field types derived from this class during their
            // load, whatever the configuration says.
            get { return GetParameter<bool>(nameof(ReadOnly)); }
            set { SetParameter(value, nameof(ReadOnly)); }
        }
        /// <summary>
        /// Имя метаданных стиля
        /// </summary>
        public string Style
        {
            // Style is read and written through the base accessors explicitly, but it uses the
            // same parameter store under the key "Style".
            get { return base.GetParameter<string>(nameof(Style)); }
            set { base.SetParameter(value, nameof(Style)); }
        }
        /// <summary>
        /// Значение выбранного поля
        /// </summary>
        public string SelectedValue
        {
            get { return GetParameter<string>(nameof(SelectedValue)); }
            // The selected value is a string regardless of the column Type.
            set { SetParameter(value, nameof(SelectedValue)); }
        }
    }
    /// <summary>
    /// Метаданные описания колонки в плхеточном
    /// элементе просмотра или прототипе элемента справочника
    /// </summary>
    [Serializable]
    [ParametrizedAlias("ColumnStyle")]
    public class GridViewColumnStyleMetadata : StyleMetadata
    {
        /// <summary>
        /// Пометка, что данное поле будет отображаться, если
        /// ей соответствует активная пометка приложения
        /// </summary>
        public string MarkerForView
        {
            // MarkerForView and MarkerForHide are independent parameters; a column can carry both,
            // and both are compared against the active application marker.
            get { return GetParameter<string>(nameof(MarkerForView)); }
            set { SetParameter(value, nameof(MarkerForView)); }
        }
        /// <summary>
        /// Пометка, что данное поле не будет отображаться, если
        /// ей соответствует активная пометка приложения
        /// </summary>
        public string MarkerForHide
        {
            get { return GetParameter<string>(nameof(MarkerForHide)); }
            set { SetParameter(value, nameof(MarkerForHide)); }
        }
        /// <summary>
        /// Текст подвала колонки таблицы
        /// </summary>
        public string FooterText
        {
            get { return GetParameter<string>(nameof(FooterText)); }
            set { SetParameter(value, nameof(FooterText)); }
        }
        /// <summary>
        /// Тип подвала колонки таблицы.
        /// Используется аггрегирующая функция, которая будет вычислять значение подвала
        /// </summary>
        /// <see cref="AggregateFunctions"/>
        public string FooterType
        {
            // FooterType names an aggregate function as a string and is matched by name, not by a
            // typed enum.
            get { return GetParameter<string>(nameof(FooterType)); }
            set { SetParameter(value, nameof(FooterType)); }
        }
        /// <summary>
        /// Выравнивание подвала колонки таблицы
        /// </summary>
        public string FooterAlignment
        {
            get { return GetParameter<string>(nameof(FooterAlignment)); }
            set { SetParameter(value, nameof(FooterAlignment)); }
        }
        /// <summary>
        /// Имя колонки, которую использовать, 
        /// если ее значение не null
        /// </summary>
        public string AltName
        {
            // AltName names another column whose value is used in place of this one when that
            // value is not null.
            get { return GetParameter<string>(nameof(AltName)); }
            set { SetParameter(value, nameof(AltName)); }
        }
        /// <summary>
        /// Имя поля для отображения
        /// </summary>
        public string ViewField
        {
            get { return GetParameter<string>(nameof(ViewField)); }
            set { SetParameter(value, nameof(ViewField)); }
        }
        /// <summary>
        /// Имя поля, хранящего код цвета фона ячейски
        /// </summary>
        public string BackgroundColorField
        {
            get { return GetParameter<string>(nameof(BackgroundColorField)); }
            set { SetParameter(value, nameof(BackgroundColorField)); }
        }
        /// <summary>
        /// Текст для заголовка колонки
        /// </summary>
        public string Label
        {
            get { return GetParameter<string>(nameof(Label)); }
            set { SetParameter(value, nameof(Label)); }
        }
        /// <summary>
        /// Ширина колонки
        /// </summary>
        public int Width
        {
            // An unset Width reads as 0, the default for int, and is not given a default here.
            get { return GetParameter<int>(nameof(Width)); }
            set { SetParameter(value, nameof(Width)); }
        }
        /// <summary>
        /// Размер дробной части значения,
        /// для типов с плавающей точкой
        /// </summary>
        public int Scale
        {
            // Scale and ViewScale are separate: Scale is the stored fractional length, ViewScale
            // the one shown on screen.
            get { return GetParameter<int>(nameof(Scale)); }
            set { SetParameter(value, nameof(Scale)); }
        }
        /// <summary>
        /// Контекст исходя из которого определяется
        /// </summary>
        public string ScaleFromContext
        {
            get { return GetParameter<string>(nameof(ScaleFromContext)); }
            set { SetParameter(value, nameof(ScaleFromContext)); }
        }
        /// <summary>
        /// Размер дробной части выводимого на экран значения,
        /// для типов с плавающей точкой
        /// </summary>
        public int ViewScale
        {
            get { return GetParameter<int>(nameof(ViewScale)); }
            set { SetParameter(value, nameof(ViewScale)); }
        }
        /// <summary>
        /// Формат для типов даты
        /// </summary>
        public string Format
        {
            get { return GetParameter<string>(nameof(Format)); }
            set { SetParameter(value, nameof(Format)); }
        }
        /// <summary>
        /// Тип поля данных
        /// </summary>
        public FieldTypeId Type
        {
            // An unset Type reads as the default value of FieldTypeId; the status list field
            // overwrites it with Domain on load.
            get { return GetParameter<FieldTypeId>(nameof(Type)); }
            set { SetParameter(value, nameof(Type)); }
        }
        /// <summary>
        /// Имя объекта клиетнского приложения,
        /// значения которого будут отображены
        /// </summary>
        public string ObjectName
        {
            get { return GetParameter<string>(nameof(ObjectName)); }
            set { SetParameter(value, nameof(ObjectName)); }
        }
        /// <summary>
        /// Имя метаданных (словаря, перечисления и т.д.),
        /// по которым можно рассчитать значение колонки
        /// если ей оно равно null или 0
        /// </summary>
        public string BaseObjectName
        {
            // BaseObjectName is used to compute the column value when that value is null or 0.
            get { return GetParameter<string>(nameof(BaseObjectName)); }
            set { SetParameter(value, nameof(BaseObjectName)); }
        }
        /// <summary>
        /// Использовать комбобокс редактирования
        /// </summary>
        public bool UseComboBox
        {
            get { return GetParameter<bool>(nameof(UseComboBox)); }
            set { SetParameter(value, nameof(UseComboBox)); }
        }
        /// <summary>
        /// Может сортировать данные по этой колонке
        /// </summary>
        public bool CanSort
        {
            get { return GetParameter<bool>(nameof(CanSort)); }
            set { SetParameter(value, nameof(CanSort)); }
        }
        /// <summary>
        /// Может отображать кнопку диалога первоначальной фильтрации для этой колонки
        /// </summary>
        public bool CanFilter
        {
            get { return GetParameter<bool>(nameof(CanFilter)); }
            set { SetParameter(value, nameof(CanFilter)); }
        }
        /// <summary>
        /// Колонка фиксированная
        /// </summary>
        public bool Fixed
        {
            get { return GetParameter<bool>(nameof(Fixed)); }
            set { SetParameter(value, nameof(Fixed)); }
        }
        /// <summary>
        /// Колонка видимая
        /// </summary>
        public bool Visible
        {
            get { return GetParameter<bool>(nameof(Visible)); }
            set { SetParameter(value, nameof(Visible)); }
        }
        /// <summary>
        /// Высота плиточного элемента отображения данных
        /// </summary>
        public int Height
        {
            get { return GetParameter<int>(nameof(Height)); }
            set { SetParameter(value, nameof(Height)); }
        }
        /// <summary>
        /// Размер шрифта
        /// </summary>
        public float FontSize
        {
            // FontSize is a float, so an unset value reads as 0.
            get { return GetParameter<float>(nameof(FontSize)); }
            set { SetParameter(value, nameof(FontSize)); }
        }
    }
    /// <summary>
    /// Метаданные стиля отображения
    /// элемента управления
    /// </summary>
    [Serializable]
    [ParametrizedAlias("ControlStyle")]
    public class ControlStyleMetadata : StyleMetadata
    {
    }
    /// <summary>
    /// Общие метаданные стиля
    /// элементов клиентских приложений
    /// (колонок плитки данных и элементов управления)
    /// </summary>
    [Serializable]
    public class StyleMetadata : ParametrizedObject
    {
        /// <summary>
        /// Имя метаданных
        /// </summary>
        public string Name
        {
            // Name identifies the style metadata and, for columns, the data field the column binds
            // to.
            get { return GetParameter<string>(nameof(Name)); }
            set { SetParameter(value, nameof(Name)); }
        }
    }
    /// <summary>
    /// Метаданные плиточного
    /// элемента просмотра
    /// </summary>
    [Serializable]
    [ParametrizedAlias("GridView")]
    public class GridViewMetadata : ControlMetadata
    {
        /// <summary>
        /// Номер строки, которую надо сделать выбранной
        /// </summary>
        public string SelectedRow
        {
            // The selected row and column are stored as strings, so they may be left unset or hold
            // a value resolved at run time.
            get { return GetParameter<string>(nameof(SelectedRow)); }
            set { SetParameter(value, nameof(SelectedRow)); }
        }
        /// <summary>
        /// Индекс колонки, которую надо сделать выбранной
        /// </summary>
        public string SelectedColumn
        {
            get { return GetParameter<string>(nameof(SelectedColumn)); }
            set { SetParameter(value, nameof(SelectedColumn)); }
        }
        /// <summary>
        /// Имя колонки(поля данных), которое надо сделать выбранным
        /// </summary>
        public string SelectedColumnName
        {
            get { return GetParameter<string>(nameof(SelectedColumnName)); }
            set { SetParameter(value, nameof(SelectedColumnName)); }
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
        /// Имя параметра, который содержит имя сохраняемого состояния
        /// при навигации назад
        /// </summary>
        public string ParamForState
        {
            get { return GetParameter<string>(nameof(ParamForState)); }
            set { SetParameter(value, nameof(ParamForState)); }
        }
        /// <summary>
        /// Отображать нижнюю строку подвала
        /// </summary>
        public bool ShowFooter
        {
            get { return GetParameter<bool>(nameof(ShowFooter)); }
            set { SetParameter(value, nameof(ShowFooter)); }
        }
        /// <summary>
        /// Разрешить удалять строки
        /// </summary>
        public bool AllowDelete
        {
            get { return GetParameter<bool>(nameof(AllowDelete)); }
            set { SetParameter(value, nameof(AllowDelete)); }
        }
        /// <summary>
        /// Разрешить печать содержимого
        /// </summary>
        public bool AllowPrint
        {
            get { return GetParameter<bool>(nameof(AllowPrint)); }
            set { SetParameter(value, nameof(AllowPrint)); }
        }
        /// <summary>
        /// Разрешить выделять несколько строк
        /// </summary>
        public bool AllowMultiSelect
        {
            get { return GetParameter<bool>(nameof(AllowMultiSelect)); }
            set { SetParameter(value, nameof(AllowMultiSelect)); }
        }
        /// <summary>
        /// Разрешить автоматически добавлять колонки из датасета,
        /// если нет прототипа в конфигурации
        /// </summary>

        public bool AllowAutoColumns
        {
            // Automatic columns are added from the dataset only when the configuration has no
            // prototype for them.
            get { return GetParameter<bool>(nameof(AllowAutoColumns)); }
            set { SetParameter(value, nameof(AllowAutoColumns)); }
        }
        /// <summary>
        /// Колонки из конфигурации
        /// </summary>
        public IEnumerable<GridViewColumnMetadata> Columns
        {
            // Only children of type GridViewColumnMetadata are returned, including derived column
            // types.
            get { return GetChildren<GridViewColumnMetadata>(); }
        }
    }
}
