using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CaldeMex.Docx.Data;

namespace CaldeMex.Docx
{
	/// <summary>
	/// A container for data used to insert information into a document from an external
	/// source.
	/// </summary>
	/// <remarks>
	/// This class is used as the container for data between a document and
	/// the outside world.  Given a structure that serializes into the class,
	/// it should be easy to create and use a document-powered Reporting solution.
	/// 
    /// <para>The possible constructions for values are: </para>
    /// 
    /// <code>
    /// {name}
	/// {FORMTABLE: Table}
    /// {TABLE: Table}
	/// {FORM: Table}
	/// </code>
	/// 
	/// <para>
	/// where <code>name</code> represents a attribute of the form
	/// <code>document[object's attribute name]</code>.</para>
	/// </remarks>
	[Serializable]
	public class DocumentDataSource
	{
		#region Private attributes
		private string _endingToken;
		private Dictionary<DataItemName, DataItem> _internalSource;
		private string _startingToken;
		private string _sourceName;
		#endregion

		internal static Regex cachedRegex;
		internal Regex CurrentRegex;

		static DocumentDataSource()
		{
			cachedRegex =
				BuildTokenRegex("{", "}");
		}

		/// <summary>
		/// This constructor builds an empty <code>DocumentDataSource</code>.  This will
		/// have the tokens "{" and "}".
		/// </summary>
		[DebuggerStepThrough]
		public DocumentDataSource()
		{
			_internalSource = new Dictionary<DataItemName, DataItem>();
			_startingToken = "{";
			_endingToken = "}";
			SetSourceName(String.Empty);
			// Shares the static regex until a token setter builds a private one.
			this.CurrentRegex = cachedRegex;
		}
		public DocumentDataSource(Dictionary<DataItemName, DataItem> parameters)
		{
			_startingToken = "{";
			_endingToken = "}";
			// Uses the caller's dictionary directly, so later changes on either side affect both.
			_internalSource = parameters;
			CurrentRegex = cachedRegex;
		}
		public NewLineStyle NewLineStyle { get; set; }

		// Builds a data source from the public properties of an object.
		public static DocumentDataSource ConvertFrom(object o)
		{
			return CreateFromObject(o, new Stack<object>());
		}
		
		internal static DocumentDataSource CreateFromObject(
			object data, Stack<object> visited)
		{
			// The object stays on the visited stack while its properties are wrapped, so
			// properties pointing back to it become empty.
			visited.Push(data);
			DocumentDataSource source = new DocumentDataSource();
			foreach(var property in data.GetType().GetProperties())
			{
				source[property.Name] = DataItem.WrapDataItem(GetValue(data, property.Name, 0), visited);
			}
			visited.Pop();
			return source;
		}

		#region Helper functions
		// This function returns an arbitrary property called
		// PropertyName from the the object and returns it as an object,
		// or an EmptyDataItem if one is not found.  The object can then be
		// casted to something useful.
		public static object GetValue(
			object value,
			string propertyName,
			int nesting)
		{
			try
			{
				// A missing property or a throwing getter yields an EmptyDataItem instead of an
				// exception.
				return value.GetType().GetProperty(propertyName).
					GetValue(
					value, null);
			}
			catch
			{
				// If the object is blank, you should always
				// ALWAYS return something more useful than null;
				// hence you should use EmptyDataItem as the return
				// value for this type of object.
				return new EmptyDataItem();
			}
		}

		// Builds the regex that parses tags between the given tokens.
		internal static Regex BuildTokenRegex(string startingToken, string endingToken)
		{
			// Tokens are regex-escaped so characters such as "[" can be used as delimiters.
			return new Regex(
				string.Format(@"{0}\s*(((?i:(?<Type>IMAGE|COMMENT|REPEAT|TABLE|FORMTABLE|FORM|REMOVE|SECTION)):)?(?<Name>[a-zA-Z0-9_\-\.]+)(\]((?<Calls>[a-zA-Z0-9_\-\.\]]+)))*(\s*->\s*(?<Format>[^#$^$]*))?)\s*{1}",
					Regex.Escape(startingToken), Regex.Escape(endingToken)));
		}

		internal void RebuildRegex()
		{
			CurrentRegex = BuildTokenRegex(_startingToken, _endingToken);
		}
		#endregion

		/// <summary>
		/// This is the ending token characters used to separate text in an
		/// input source from the rest of the document.
		/// </summary>
		public string EndingToken
		{
			get
			{
				return _endingToken;
			}
			set
			{
				_endingToken = value;
				RebuildRegex();
			}
		}

		#region Internal managed functions
		// This function gets the inner source as an access variable.
		[DebuggerStepThrough]
		internal Dictionary<DataItemName, DataItem> GetSource()
		{
			return _internalSource;
		}

		// This function sets the inner source to value, when you
		// don't want to directly overwrite it!
		internal void SetSource(Dictionary<DataItemName, DataItem> value)
		{
			_internalSource = value;
		}
		#endregion

		/// <summary>
		/// This is the primary mechanism to access stored internal data.  It's used
		/// in the exact same fashion as a .NET DataTable[] indexer.
		/// </summary>
		/// <remarks>
		/// If you set a value to null, it will call the <code>DataItem</code> removal method
		/// for you.
		/// </remarks>
		public DataItem this[DataItemName key]
		{
			[DebuggerStepThrough]
			get
			{
				// Lookups key only on the name part; the DataItemName conversion upper-cases it,
				// so "{TABLE:Rows->x}" finds "ROWS".
				key = key.Name;
				if(!GetSource().ContainsKey(key))
					return new EmptyDataItem();
				else
					return GetSource()[key];
			}
			[DebuggerStepThrough]
			set
			{
				// Setting null removes the entry, and a missing key is then a no-op.
				if(value == null)
					if(GetSource().ContainsKey(key))
						GetSource().Remove(key);
					else
						return;
				else
				{
					GetSource()[key] = value;
					// Tells the item its key so rendering and path resolution can read the name.
					value.Name = key;
				}
			}
		}

		/// <summary>
		/// This is a list of the keys that are being stored locally by this
		/// object.
		/// </summary>
		public Dictionary<DataItemName, DataItem>.KeyCollection Keys
		{
			get
			{
				return GetSource().Keys;
			}
		}

		// This method simulates Get/Set.
		internal string GetSourceName()
		{
			return _sourceName;
		}

		internal void SetSourceName(string value)
		{
			_sourceName = value;
		}

		/// <summary>
		/// This is the starting token characters used to separate text in an
		/// input source from the rest of the document.
		/// </summary>
		public string StartingToken
		{
			get
			{
				return _startingToken;
			}
			set
			{
				_startingToken = value;
				RebuildRegex();
			}
		}

		/// <summary>
		/// This is the value to be displayed when <code>EmptyValue</code> is used
		/// in a document.  The default value is an empty string.
		/// </summary>
		public string EmptyValue
		{
			get;
			set;
		}
	}
}
