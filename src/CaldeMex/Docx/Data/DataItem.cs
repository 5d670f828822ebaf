using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Web;

namespace CaldeMex.Docx.Data
{
	/// <summary>
	/// This is a base class that determines the output of a marked-up data element
	/// within a document.  To register your own custom DataItem, make sure that it
	/// inherits from DataItem and register it with <code>DataItem.RegisterNewType</code>.
	/// You can also use this class to convert a single CLR object into a DataItem by using
	/// the <code>DataItem.ConvertFrom(object)</code> method.
	/// </summary>
	[Serializable]
	public abstract class DataItem
	{	
		/// <summary>
		/// Transforms the text into MS Word .docx XML-markup for new lines.
		/// </summary>
		internal const string NewLineXml = "</w:t><w:br xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/><w:t xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" >";
		
		/// <summary>
		/// Transforms the text into MS Word .docx XML-markup for tabs.
		/// </summary>
		internal const string TabXml = "</w:t><w:tab xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/><w:t xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" >";

		/// <summary>
		/// Marks the start of the text that stands for a complex object as a whole.
		/// </summary>
		internal const string CommentBeginString = "<!--";
		
		/// <summary>
		/// Maps a CLR data type to the DataItem type that wraps it; each data type may be
		/// registered only once.
		/// </summary>
		private static Dictionary<Type, Type> registeredTypes = new Dictionary<Type, Type>();
		
		/// <summary>
		/// Registration order matters: WrapDataItem falls back to the first assignable key, so
		/// IEnumerable is listed before DataTable and String is not caught by IEnumerable only
		/// because exact type matches are checked first.
		/// </summary>
		static DataItem()
		{
			//Data Type -> DataItem Type
			RegisterNewType(typeof(bool?), typeof(BooleanDataItem));
			RegisterNewType(typeof(bool), typeof(BooleanDataItem));
			RegisterNewType(typeof(Int32), typeof(NumberDataItem));
			RegisterNewType(typeof(Int16), typeof(NumberDataItem));
			RegisterNewType(typeof(Int64), typeof(NumberDataItem));
			RegisterNewType(typeof(decimal), typeof(NumberDataItem));
			RegisterNewType(typeof(double), typeof(NumberDataItem));
			RegisterNewType(typeof(DateTime), typeof(DateDataItem));
			RegisterNewType(typeof(String), typeof(ScalarDataItem));
			RegisterNewType(typeof(byte[]), typeof(ImageDataItem));
			RegisterNewType(typeof(Stream), typeof(ImageDataItem));
			RegisterNewType(typeof(IEnumerable), typeof(TableDataItem));
			RegisterNewType(typeof(DataTable), typeof(TableDataItem));
			RegisterNewType(typeof(Uri), typeof(HyperLinkDataItem));
			RegisterNewType(typeof(DBNull), typeof(EmptyDataItem));
		}

		#region Constructors
		protected DataItem()
		{
		}
		#endregion

		/// <summary>
		/// Converts <paramref name="data"/> into a <code>DataItem</code> object based on type
		/// <paramref name="dataType"/>, using the <code>DataItem</code> type <paramref name="itemType"/>.
		/// </summary>
		/// <param name="data">An instance of a CLR object to convert.</param>
		/// <param name="dataType">The data type to convert it to.</param>
		/// <param name="itemType">The <code>DataItem</code> type to construct.</param>
		/// <param name="visited">A stack of CLR objects that enables detection of
		/// infinitely-looping recursive abilities.</param>
		/// <returns>A <code>DataItem</code> object.</returns>
		internal static DataItem CreateDataItem(
			object data,
			Type dataType,
			Type itemType,
			Stack<object> visited)
		{
			// Only these two DataItem types get the visited stack passed to their internal
			// (dataType, Stack<object>) constructor; all others need a public (dataType) one.
			if(itemType == typeof(ComplexObjectDataItem) ||
				itemType == typeof(TableDataItem))
			{
				var constructor = itemType.GetConstructor(
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
					null, new[] { dataType, typeof(Stack<object>) }, null);
				return constructor.Invoke(new object[] { data, visited }) as DataItem;
			}
			else
			{
				var constructor = itemType.GetConstructor(new[] { dataType });
				return constructor.Invoke(new object[] { data }) as DataItem;
			}
		}

		/// <summary>
		/// Attempts to convert a base CLR type into a <code>DataItem</code>
		/// object type.
		/// </summary>
		/// <param name="data">An object to convert into a <code>DataItem</code>
		/// object.</param>
		/// <returns>A <code>DataItem</code> object with the binding data.</returns>
		public static DataItem ConvertFrom(object data)
		{
			return WrapDataItem(data, new Stack<object>());
		}

		/// <summary>
		/// Attempts to convert a base CLR type into a <code>DataItem</code> object type.
		/// </summary>
		/// <param name="data">An object to convert into a <code>DataItem</code> object.</param>
		/// <param name="visited">A stack of CLR objects that enables detection of
		/// infinitely-looping recursive abilities.</param>
		/// <returns>A <code>DataItem</code> object with the binding data.</returns>
		internal static DataItem WrapDataItem(
			object data, Stack<object> visited)
		{
			// A value already on the visited stack is a reference cycle; it becomes empty instead
			// of recursing forever.
			if(visited.Contains(data)){ return new EmptyDataItem(); }
			// Every return path below must pop this entry so the stack only holds the current
			// chain of parents.
			visited.Push(data);
			// If it's null just return an empty DataItem object.
			if(data == null){ visited.Pop(); return string.Empty; }
			
			// If it's already a Data.DataItem object, then don't do anything!
			if(data is DataItem){ visited.Pop(); return data as DataItem; }
			// If we've found a data type that has been registered,
			// excellent!  We need to convert it into a DataItem
			// that matches the DataType.
			Type dataType = null;
			// An exact type match wins over an assignable one; without it a string would also
			// match IEnumerable and become a table.
			if(registeredTypes.ContainsKey(data.GetType()))
				dataType = data.GetType();
			// Falls back to the first registered base type or interface, e.g. a List<int> matches
			// IEnumerable and becomes a TableDataItem.
			dataType = dataType ?? registeredTypes.Keys.FirstOrDefault(
				k => k.IsAssignableFrom(
					data.GetType())
			);
			if(dataType != null)
			{
				// Popped only after construction, so a row that points back to this list or table
				// becomes empty.
				DataItem item = DataItem.CreateDataItem(data, dataType,
					registeredTypes[dataType], visited);
				visited.Pop();
				return item;
			}
			// Otherwise, there is not a registered type for this object and,
			// generally speaking, a ComplexObjectDataItem will be returned
			// to encapsulate this object.
			ComplexObjectDataItem complexItem =
				new ComplexObjectDataItem(
					data, visited);
			// Popped only after the complex item is built, so its properties that point back to
			// this object become empty.
			visited.Pop();
			return complexItem;
		}
		/// <summary>
		/// Returns <code>InnerData</code> but casts it to the specified data type.
		/// </summary>
		/// <typeparam name="T">A data type to cast <code>InnerData</code> to.</typeparam>
		/// <returns>Returns the object <code>InnerData</code>, but as the specified
		/// data type <typeparamref name="T"/>.</returns>
		public T GetAndCast<T>()
		{
			// Throws InvalidCastException when InnerData is not of type T.
			return (T)InnerData;
		}
		/// <summary>
		/// Implicit conversions let callers assign plain values directly into a data source
		/// indexer.
		/// </summary>
		public static implicit operator DataItem(DataTable table)
		{
			return new TableDataItem(table);
		}
		public static implicit operator DataItem(DateTime date)
		{
			return new DateDataItem(date);
		}
		public static implicit operator DataItem(decimal value)
		{
			return new NumberDataItem(value);
		}
		public static implicit operator DataItem(double value)
		{
			return new NumberDataItem(value);
		}
		public static implicit operator DataItem(long value)
		{
			return new NumberDataItem(value);
		}
		/// <summary>
		/// A null string still becomes a ScalarDataItem, which renders as an empty string.
		/// </summary>
		public static implicit operator DataItem(string text)
		{
			return new ScalarDataItem(text);
		}
		public static implicit operator DataItem(bool? val)
		{
			return new BooleanDataItem { Value = val };
		}
		public static implicit operator DataItem(Uri url)
		{
			return new HyperLinkDataItem(url);
		}
		internal virtual XmlNode ApplyToXml(
			XmlNode node, DataItemName name, DocumentContext context)
		{
			// The name is stored so ToString overrides can read its Format.
			Name = name;
			// The tag is looked for as the node's XML writes it, so the '>' of "->" is "&gt;".
			string tag = node.OwnerDocument.CreateTextNode(name.ToString(true, context.GetDataSource())).OuterXml;
			// Tabs become four spaces and both CRLF and bare LF become a Word line break;
			// HtmlEncode runs first so the inserted break markup is not escaped.
			node.InnerXml = StringHelper.ReplaceIgnoreCase(
				node.InnerXml, tag,
				// Escape HTML, and then split by <CR><LF>, then join with
				// DataItem.NewLineXml
				HttpUtility.HtmlEncode(this.ToString().Replace("\t", "    ")).Replace("\r\n", DataItem.NewLineXml).Replace("\n", DataItem.NewLineXml));
			return node;
		}
		/// <summary>
		/// Registers a new data handler by associating a CLR type <param name="dataType"/>
		/// to a <code>DataItem</code> type <param name="dataItemType"/>.
		/// </summary>
		/// <param name="dataType">A CLR type to use the DataItem <paramref name="dataItemType"/>
		/// for.</param>
		/// <exception cref="ArgumentException">
		/// Thrown when <paramref name="dataType"/> has already been registered.
		/// </exception>
		/// <param name="dataItemType">A type derived from <code>DataItem</code> to
		/// handle the type <paramref name="dataType"/>.</param>
		public static void RegisterNewType(
			Type dataType, Type dataItemType)
		{
			// Rejects duplicates, including the built-in types registered in the static
			// constructor.
			if(registeredTypes.ContainsKey(dataType))
				throw new ArgumentException("DataType already registered");
			
			// Walks base types until DataItem is found; reaching object means the type does not
			// derive from DataItem.
			for(Type baseType = dataItemType.BaseType;
				baseType != null; baseType = baseType.BaseType)
			{
				if(baseType == typeof(object))
					throw new ArgumentOutOfRangeException(
						"DataItem Type did not inherit from DataItem;  it is invalid.");
				if(baseType == typeof(DataItem))
					break;
			}
			registeredTypes.Add(dataType, dataItemType);
		}
		internal object ResolveSelf()
		{
			if(Name == null)
				return this;
			else
				return this.ResolvePath(Name.MemberCalls);
		}
		/// <summary>
		/// Numeric segments index into table rows, other segments look up a member of a complex
		/// object; any dead end yields an EmptyDataItem rather than null.
		/// </summary>
		internal object ResolvePath(List<string> memberCalls)
		{
			var current = this;
			for(int i = 0; i < memberCalls.Count; i++)
			{
				if(current == null){ return new EmptyDataItem(); }
				int index = -1;
				if(Int32.TryParse(memberCalls[i], out index))
				{
					var table = current as TableDataItem;
					table = table ?? new TableDataItem();
					// An index past the last row is empty unless the current item is a complex
					// object, which then gets a blank data source.
					if(table.Rows.Count > index)
						current = new ComplexObjectDataItem(table.Rows[index]);
					else if(!(current is ComplexObjectDataItem))
						return new EmptyDataItem();
					else
						current = new ComplexObjectDataItem(new DocumentDataSource());
				}
				else if(current is ComplexObjectDataItem)
					current = (current as ComplexObjectDataItem).
						InnerObject[memberCalls[i]];
				else
					current = new EmptyDataItem();
			}
			return current;
		}
		/// <summary>
		/// This is the place where all of the heavy lifting for a DataItem object
		/// occurs.  A DataItem has an {Inner}Data field which holds all of the information
		/// that you use.  That field can be accessed through three ways, in order of speed
		/// (fastest to slowest):  <code>ToString() override</code>
		/// <code>GetAndCast&lt;Type&gt;()</code> and <code>InnerData</code>.  Derived data classes
		/// are the base of how information is inserted into a document.  Derive your own class
		/// from DataItem and make sure it follows the normal conventions associated with other classes
		/// derived from this one.
		/// </summary>
		protected object InnerData
		{
			get;
			set;
		}
		public virtual DataItemName Name
		{
			get;
			set;
		}
	}
}
