using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CaldeMex.Docx.Data
{
	/// <summary>
	/// This is a simple container for a list of data that you would like
	/// to insert as a DataItem into a document, usually in the form
	/// of a table.
	/// </summary>
	[Serializable]
	public class TableDataItem : DataItem
	{
		/// <summary>
		/// Container constructor.
		/// </summary>
		public TableDataItem()
		{
			_InternalSource(
				new List<DocumentDataSource>());
		}
		public TableDataItem(IEnumerable table) :
			this(table, new Stack<object>())
		{
		}
		internal TableDataItem(IEnumerable table, Stack<object> visited)
		{
			foreach(object item in table)
			{
				AddRow(
					DocumentDataSource.CreateFromObject(item, visited));
			}
		}
		public TableDataItem(DataTable table) :
			this(table, new Stack<object>())
		{
		}
		internal TableDataItem(DataTable table, Stack<object> visited)
		{
			foreach(DataRow row in table.Rows)
			{
				// We need to convert it recursively again.
				// This is redundant, but allows the system to remain flexible.
				var source = new DocumentDataSource();
				for(var i = 0; i < row.ItemArray.Length; i++)
				{
					// Each cell is wrapped by column name; a DBNull cell becomes an EmptyDataItem.
					source[table.Columns[i].ColumnName] =
						DataItem.WrapDataItem(row.ItemArray[i], visited);
				}
				AddRow(source);
			}
		}
		/// <summary>
		/// Adds a row of content to be inserted into a relevant table.
		/// </summary>
		/// <param name="row">The row to add.</param>
		/// <returns>The index of the added row.</returns>
		public int AddRow(DocumentDataSource row)
		{
			_InternalSource().Add(row);
			// Rows are appended, so the returned index is the last position.
			return _InternalSource().Count - 1;
		}
		/// <summary>
		/// A slightly easier syntax to retrieve the number of rows within
		/// a table.
		/// </summary>
		/// <returns>The number of rows.</returns>
		public int GetRowCount()
		{
			return Rows.Count;
		}
		/// <summary>
		/// A function that removes a row equal to <paramref name="row"/>
		/// by calling a general-case <code>Remove</code> subroutine.  This can have
		/// negative consequences if multiple rows look identical and therefore might
		/// yield the removal of the wrong row of data in a document.
		/// </summary>
		/// <param name="row">The row to remove.</param>
		public void RemoveRow(DocumentDataSource row)
		{
			_InternalSource().Remove(row);
		}
		public void RemoveRowAt(int row)
		{
			_InternalSource().RemoveAt(row);
		}
		/// <summary>
		/// Use text from the columns to the right of the table part element. Only applicable to Table type items, if the attribute is unset then Column information is taken from the table part element.
		/// </summary>
		public bool AutoGenerateColumns
		{
			get;
			set;
		}
		/// <summary>
		/// Information about how details rows are displayed in the table.  Only applicable to Once and Repeating type items.
		/// </summary>
		public TableDetailsMethod DetailsMethod
		{
			get;
			set;
		}
		#region Managed private methods
		private List<DocumentDataSource> _InternalSource()
		{
			// Creates the row list lazily, so Rows is never null even after the IEnumerable or
			// DataTable constructors.
			if(!(InnerData is List<DocumentDataSource>))
				InnerData = new List<DocumentDataSource>();
			return InnerData as List<DocumentDataSource>;
		}
		private void _InternalSource(List<DocumentDataSource> value)
		{
			InnerData = value;
		}
		#endregion
		public override DataItemName Name
		{
			get
			{
				return base.Name;
			}
			set
			{
				// Each row records the table's full name so nested lookups can refer back to it.
				foreach(var row in this.Rows)
				{
					row.SetSourceName(value.ToString());
				}
				base.Name = value;
			}
		}
		public List<DocumentDataSource> Rows
		{
			get
			{
				return _InternalSource();
			}
		}
	}
}
