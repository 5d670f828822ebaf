using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CaldeMex.Docx.Data
{
    /// <summary>
    /// Сложный объект описывающий связанную структуру объектов и их свойств.
    /// </summary>
    [Serializable]
    public class ComplexObjectDataItem : DataItem
    {
        /// <summary>
        /// Создать объект ComplexObjectDataItem
        /// </summary>
        /// <param name="data">Значение сложного объекта data</param>
        public ComplexObjectDataItem(Object data)
        {
            // Задать строковое значение для скалярной части объекта
            ScalarText = DataItem.CommentBeginString + data.ToString();

            // Задать значение внутреннего объекта
            InnerObject = DocumentDataSource.ConvertFrom(data);
        }

        /// <summary>
        /// Создать объект ComplexObjectDataItem
        /// </summary>
        /// <param name="data">Значение сложного объекта data</param>
        /// <param name="visited">Стек используемый для выявления циклических обращений при обработке
        /// рекурсивно структуры объекта.</param>
        internal ComplexObjectDataItem(Object data, Stack<Object> visited)
        {
            // Задать строковое значение для скалярной части объекта
            ScalarText = DataItem.CommentBeginString + data.ToString();

            // Задать значение внутреннего объекта
            InnerObject = DocumentDataSource.CreateFromObject(data, visited);
        }

        /// <summary>
        /// Создать объект ComplexObjectDataItem
        /// </summary>
        /// <param name="source">Источник данных</param>
        public ComplexObjectDataItem(DocumentDataSource source)
        {
            // Задать строковое значение для скалярной части объекта
            ScalarText = DataItem.CommentBeginString + (source.GetSourceName() != null ? source.GetSourceName() : string.Empty);

            // Задать значение внутреннего объекта
            InnerObject = source;
        }

        /// <summary>
        /// Сложный объект descriptor
        /// </summary>
        public DocumentDataSource InnerObject
        {
            // Any InnerData that is not a DocumentDataSource reads back as null instead of
            // throwing.
            get { return InnerData as DocumentDataSource; }
            set { InnerData = value; }
        }

        /// <summary>
        /// Строковое представление скалярной части объекта.
        /// </summary>
        public string ScalarText { get; set; }

        /// <summary>
        /// Создать XML-представление комплексного объекта
        /// </summary>
        /// <param name="doc">Xml-документ</param>
        /// <param name="name">Информация о выражении для данного элемента данных</param>
        /// <param name="context">Контекст отображения</param>
        /// <returns></returns>
        internal override System.Xml.XmlNode ApplyToXml(
            System.Xml.XmlNode doc,
            DataItemName name,
            DocumentContext context)
        {
            // Записать информацию о выражении
            Name = name;

            return base.ApplyToXml(doc, name, context);
        }

        /// <summary>
        /// Получить строку представления сложного объекта
        /// </summary>
        /// <returns>Строковое представление значения элемента данных</returns>
        public override string ToString()
        {
            // With no member calls in the expression, the "CommentBeginString + text" form is
            // printed as it is.
            object value = ScalarText;

            // Если в выражении есть обращения к членам объекта, то
            if (Name.MemberCalls.Count() > 0)
            {
                // Member calls resolve to a nested value. A DataItem result takes this item's
                // format, and gets a new name first if it has none, so the format applies to the
                // resolved value.
                value = ResolveSelf();
            }

            if (value is DataItem item)
            {
                if (item.Name == null)
                {
                    item.Name = new DataItemName();
                }
                item.Name.Format = Name.Format;
            }
            // Вернуть строковое представление элемента
            return value.ToString();
        }
    }
}
