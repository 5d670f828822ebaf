/*
 * Holds a string and renders it unchanged, with null shown as empty text.
 */
using System;

namespace CaldeMex.Docx.Data
{
	[Serializable]
	public class ScalarDataItem : DataItem
	{
		public ScalarDataItem(string text)
		{
			this.InnerData = text;
		}
		public override string ToString()
		{
			return (InnerData ?? String.Empty).ToString();
		}
	}
}
