/*
 * Wraps one boxed number of any of six numeric types and renders it as text, applying the name's
 * format string when one is set.
 */
using System;

namespace CaldeMex.Docx.Data
{
	[Serializable]
	public class NumberDataItem : DataItem
	{
		public NumberDataItem()
		{
			InnerData = 0;
		}
		public NumberDataItem(decimal val)
		{
			InnerData = val;
		}
		public NumberDataItem(double val)
		{
			InnerData = val;
		}
		public NumberDataItem(Int16 val)
		{
			InnerData = val;
		}
		public NumberDataItem(Int32 val)
		{
			InnerData = val;
		}
		public NumberDataItem(Int64 val)
		{
			InnerData = val;
		}
		public NumberDataItem(float val)
		{
			InnerData = val;
		}
		public override string ToString()
		{
			var result = String.Empty;
			if(string.IsNullOrEmpty(Name.Format))
				return InnerData.ToString();
			// Each cast unboxes, so it succeeds only when the stored type matches exactly; a boxed
			// int fails all three and reaches the IFormattable fallback below.
			try
			{
				result = ((Int64)InnerData).ToString(Name.Format);
			}
			catch { }
			try
			{
				result = ((double)InnerData).ToString(Name.Format);
			}
			catch { }
			try
			{
				result = ((decimal)InnerData).ToString(Name.Format);
			}
			catch { }
			if(result == String.Empty && InnerData is IFormattable)
				result = ((IFormattable)InnerData).ToString(Name.Format, null);
			return result;
		}
	}
}
