/*
 * Edits a document XML node according to the item's Action, then hands it to the base DataItem
 * rendering. Remove empties the node. LeaveAndRemoveColor deletes the first Color and Label
 * special_text child markers when the item's name matches them. The two static readers find those
 * markers and return their class attribute, which the apply step compares against the name.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;

namespace CaldeMex.Docx.Data
{
    /// <summary>
    /// Представляет элемент данных, управляющий пометками текста
    /// </summary>
    [Serializable]
    public class ColoredDataItem : DataItem
    {
        /// <summary>
        /// Создать объект ColoredDataItem
        /// </summary>
        public ColoredDataItem()
            : base()
        {
        }

        internal override XmlNode ApplyToXml(XmlNode doc, DataItemName name, DocumentContext context)
        {
            // Remove clears the whole node content, and the marker lookups under
            // LeaveAndRemoveColor then find nothing to remove.
            if (Action == ColorAction.Remove)
            {
                doc.InnerXml = string.Empty;
            }
            if (Action == ColorAction.LeaveAndRemoveColor)
            {
                XmlNode ColorSign = doc.SelectSingleNode("X:special_text[@class=\"Color\"]", DocumentRenderer.CreateNamespaceManager(doc.OwnerDocument));
                // ReadRemoveValue can only return "Color" or empty, so the marker goes only when
                // Name.Name is exactly "Color"; unlike the Label check, this comparison is
                // case-sensitive.
                if (ColorSign != null && ReadRemoveValue(doc) == Name.Name)
                {
                    ColorSign.ParentNode.RemoveChild(ColorSign);
                }
                XmlNode LabelSign = doc.SelectSingleNode("X:special_text[@class=\"Label\"]", DocumentRenderer.CreateNamespaceManager(doc.OwnerDocument));
                // Both sides are upper-cased, so a name of "label" or "LABEL" matches the "Label"
                // class.
                if (LabelSign != null && ReadApplyValue(doc).ToUpper() == Name.Name.ToUpper())
                {
                    LabelSign.ParentNode.RemoveChild(LabelSign);
                }
            }
            // Base rendering runs for every action, including after Remove has emptied the node.
            return base.ApplyToXml(doc, name, context);
        }

        /// <summary>
        /// Получить строковое представление ColoredDataItem
        /// </summary>
        /// <returns>Строковое представление ColoredDataItem</returns>
        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Помечать текст
        /// </summary>
        public ColorAction Action { get; set; }

        internal static string ReadRemoveValue(XmlNode doc)
        {
            XmlNode ColorSign = doc.SelectSingleNode("X:special_text[@class=\"Color\"]", DocumentRenderer.CreateNamespaceManager(doc.OwnerDocument));
            if (ColorSign != null)
            {
                // The XPath already filtered on this attribute, so a found marker always yields
                // "Color".
                return ColorSign.Attributes["class"].Value;
            }
            // With no child marker, the empty result matches only an empty name.
            return string.Empty;
        }
        internal static string ReadApplyValue(XmlNode doc)
        {
            XmlNode LabelSign = doc.SelectSingleNode("X:special_text[@class=\"Label\"]", DocumentRenderer.CreateNamespaceManager(doc.OwnerDocument));
            if (LabelSign != null)
            {
                // For the same reason, a found marker always yields "Label".
                return LabelSign.Attributes["class"].Value;
            }
            return string.Empty;
        }
    }
}
