using System;
using System.Web;
using System.Xml;

namespace CaldeMex.Docx.Data
{
    /// <summary>
    /// Представляет булевое значение для реквизита в документе, 
    /// может задавать 3 значения TrueValue, FalseValue, NullValue
    /// </summary>
    [Serializable]
    public class BooleanDataItem : DataItem
    {
        /// <summary>
        /// Holds the raw format from the last ApplyToXml; ToString uses only whether it is empty to
        /// choose between plain text and the True/False/Null texts.
        /// </summary>
        private string format;
        private DocumentContext renderContext;

        /// <summary>
        /// Создать объект BooleanDataItem
        /// </summary>
        public BooleanDataItem()
        {
        }
        
        /// <summary>
        /// Создать объект BooleanDataItem
        /// </summary>
        /// <param name="val">Ненулевое значение</param>
        public BooleanDataItem(Boolean val)
        {
            // Задать значение поля Value в виде Nullable<Boolean>
            Value = val;
        }
        
        /// <summary>
        /// Создать объект BooleanDataItem
        /// </summary>
        /// <param name="val">Значение (может быть null)</param>
        public BooleanDataItem(Boolean? val)
        {
            // Задать значение поля Value в виде Nullable<Boolean>
            Value = val;
        }
        
        /// <summary>
        /// Получить строковое представление BooleanDataItem
        /// </summary>
        /// <returns>Строковое представление BooleanDataItem</returns>
        public override string ToString()
        {
            // Вернуть строковое значение, если формат не указан или если он пустой
            if (String.IsNullOrEmpty(GetFormat()))
            {
                // Если логическое значение не указано, то
                if (!Value.HasValue)
                {
                    // Вернуть строковое представление пустого значения (из параметров)
                    return GetRenderContext().GetDataSource().EmptyValue;
                }
                else
                {
                    // Вернуть строковое представление Value
                    return Value.Value.ToString();
                }
            }
            else
            {
                // With a non-empty format, a missing value prints NullValue, which ApplyToXml sets
                // to empty when the format has fewer than three parts.
                if (!Value.HasValue)
                {
                    // Вернуть значение для Null
                    return NullValue;
                }
                else
                {
                    // Вернуть значение FalseValue, если false или
                    // TrueValue, если true
                    if (this.Value.Value == false)
                    {
                        // A null FalseValue is possible only if ApplyToXml never ran; it prints as
                        // empty rather than null.
                        if (FalseValue == null)
                        {
                            return string.Empty;
                        }
                        else
                        {
                            return FalseValue;
                        }
                    }
                    else
                    {
                        return TrueValue == null ? string.Empty : TrueValue;
                    }
                }
            }
        }
        
        /// <summary>
        /// Значение используемое вместо false, при отображении документа
        /// </summary>
        public String FalseValue { get; set; }
        
        /// <summary>
        /// Значение используемое вместо null, при отображении документа
        /// </summary>
        public String NullValue { get; set; }
        
        /// <summary>
        /// Значение используемое вместо true, при отображении документа
        /// </summary>
        public String TrueValue { get; set; }
        
        /// <summary>
        /// Значение, являющееся базовым для данного класса
        /// </summary>
        public Boolean? Value
        {
            // The cast needs InnerData to hold a bool or null; any other type throws
            // InvalidCastException here.
            get { return (Boolean?)InnerData; }
            set { InnerData = value; }
        }

        internal string GetFormat()
        {
            return format;
        }

        internal void SetFormat(string value)
        {
            format = value;
        }

        internal DocumentContext GetRenderContext()
        {
            return renderContext;
        }

        internal void SetRenderContext(DocumentContext value)
        {
            renderContext = value;
        }
        
        /// <summary>
        /// Создать xml-представление BooleanDataItem
        /// </summary>
        /// <param name="doc">Xml-документ</param>
        /// <param name="name">Информация о выражении для данного элемента данных</param>
        /// <param name="context">Контекст отображения</param>
        /// <returns>Xml-представление BooleanDataItem</returns>
        internal override XmlNode ApplyToXml(
            XmlNode doc,
            DataItemName name,
            DocumentContext context)
        {
            // The raw format is stored before '|' is turned into ':', so ToString sees exactly
            // what the expression carried; the context gives ToString the EmptyValue.
            SetFormat(name.Format);
            SetRenderContext(context);
            
            // Если задан формат булевого значения
            string separatedFormat = name.Format.Replace('|', ':');
            // Format is "true|false|null" (':' works too), and '%' inside a part stands for a
            // literal ':'. Example: "Yes|No%Maybe" gives TrueValue "Yes" and FalseValue
            // "No:Maybe", while "Yes:No" with no third part gives an empty NullValue.
            if (!String.IsNullOrEmpty(separatedFormat))
            {
                // Скопировать значения из формата
                string[] parts = separatedFormat.Split(new char[] { ':' });
                // '%' is swapped for ':' only after the split, so it never separates parts.
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = parts[i].Replace('%', ':');
                TrueValue = parts[0];
                if (parts.Length > 1)
                    FalseValue = parts[1];
                else
                    FalseValue = string.Empty;
                
                if (parts.Length > 2)
                    NullValue = parts[2];
                else
                    NullValue = string.Empty;
            }
            else
            {
                // An empty format clears all three texts, but ToString then ignores them and
                // prints the bool itself or the data source's EmptyValue.
                TrueValue = string.Empty;
                FalseValue = string.Empty;
                NullValue = string.Empty;
            }
            
            // Вызвать метод предка
            return base.ApplyToXml(doc, name, context);
        }
    }
}
