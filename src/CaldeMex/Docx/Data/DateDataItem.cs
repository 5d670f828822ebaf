using System;
using System.Linq;

namespace CaldeMex.Docx.Data
{
	[Serializable]
	public class DateDataItem : DataItem
	{
		/// <summary>
		/// Provides a method to construct a new empty <code>DateDataItem</code>.
		/// </summary>
		public DateDataItem()
		{
			// An empty date renders as DateTime.MinValue.
			InnerData = DateTime.MinValue;
		}
		/// <summary>
		/// Provides a method to construct a new <code>DateDataItem</code> from
		/// a <code>DateTime</code> object.
		/// </summary>
		/// <param name="value">The date to hold.</param>
		public DateDataItem(DateTime value)
		{
			InnerData = value;
		}
		public override string ToString()
		{
			// Assumes Name has been set, which happens when the item is stored in a data source or
			// applied to XML.
			if(Name.Format == string.Empty)
				return InnerData.ToString();
			else
				return ((DateTime)InnerData).ToString(Name.Format);
		}
	}
}
