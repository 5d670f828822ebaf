using System;
using System.Xml;

namespace CaldeMex.Docx.Data
{
	[Serializable]
	public class EmptyDataItem : DataItem
	{
		private string emptyValue;
		/// <summary>
		/// Constructs an empty <code>EmptyDataItem</code> object.
		/// </summary>
		public EmptyDataItem()
		{
		}

		public EmptyDataItem(DBNull dbNull)
		{
		}

		internal string GetEmptyValue()
		{
			return emptyValue;
		}
		internal void SetEmptyValue(string value)
		{
			emptyValue = value;
		}
		/// <summary>
		/// Writes the globally defined empty value into the node.
		/// </summary>
		internal override XmlNode ApplyToXml(
			XmlNode node, DataItemName name, DocumentContext context)
		{
			// Reads the data source's EmptyValue at render time; null renders as nothing.
			SetEmptyValue(context.GetDataSource().EmptyValue ?? "");
			return base.ApplyToXml(node, name, context);
		}
		public override string ToString()
		{
			return GetEmptyValue() ?? "";
		}
	}
}
