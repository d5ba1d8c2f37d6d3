using System;
using System.Data;
using System.Collections;

namespace Galsavel.Data
{
	/// <summary>Serializable DataTable object; This DataTable contains a SQL recordset. This
	///  Serializable DataTable Mimicks the internal .NET DataTable.		
	/// </summary>
	[Serializable]
	public class DataTable
	{
		// Default members.
		private string				_Name;
		/// <summary>
		/// Keys are uppercased column names; values are zero-based column ordinals.
		/// </summary>
		private Hashtable			_ColumnNames; // <Name, Index>
		private DataRowCollection	_Rows;

		/// <summary>
		/// Property TABLENAME - Returns the value of the table name of this DB-Table.
		/// </summary>
		public string TableName { get {	return _Name; } }

		/// <summary>
		/// Property COLNAMES - Returns the HashTable containig the Col-Names and Indexes - [Name, Index].
		/// </summary>
		public Hashtable ColumnNames { get { return _ColumnNames; } }

		/// <summary>
		/// Property ROWS - Returns the RowCollection for this DB-Table said.
		/// </summary>
		public DataRowCollection Rows { get { return _Rows; } }

		// Cons.
		internal DataTable (string name)
		{
			_Name		= name;
			_ColumnNames= new Hashtable();
			_Rows		= new DataRowCollection();
		}

		/// --------------------------------------------------------------------------------
		/// <summary>NewRow - Returns a new DataRow for this DataRecord.</summary>
		/// <returns>DataRow.</returns>
		/// --------------------------------------------------------------------------------
		public DataRow NewRow()
		{
			// The row's width is the column count at this moment. Columns added later do not widen
			// rows that already exist.
			return new DataRow(this);	
		}

	}// DataTable.


	/// <summary>DataRows - the Container for the list of DataRows.</summary>
	[Serializable]
	public class DataRowCollection : ICollection
	{
		private ArrayList	_Rows;

		/// <summary>Property ROWLIST - Returns a list of DataRows from this Container.</summary>
		/// <returns>DataRow[].</returns>
		public DataRow[] RowList { get { return (DataRow[]) _Rows.ToArray(typeof(DataRow)); } }

		// Cons '()'.
		internal DataRowCollection()
		{
			_Rows = new ArrayList();
		}

		/// <summary>ADD - Adds an existing DataRow to DataRow-Collection.</summary>
		/// <param name="row">The existing DataRow to be added.</param>
		/// <returns>Void.</returns>
		public void Add(DataRow row)
		{
			_Rows.Add(row);
		}

		// System.Collections.ICollection - Implmenetation.

		/// <summary>IsSynchonized - Returns <C>False</C>.</summary>
		public bool IsSynchronized { get { return false; } }

		/// <summary>Count - Returns the Number of DataRows contained in Collection.</summary>
		public int Count { get { return _Rows.Count; } }

		/// <summary>CopyTo - Copies all items from this Collection to given Array.</summary>
		/// <param name="array">Array object.</param>
		/// <param name="index">Start Index (zero based).</param>
		/// <returns>Void.</returns>		
		public void CopyTo(Array array, int index)
		{
			_Rows.CopyTo(array, index);
		}

		/// <summary>SyncRoot - Returns <C>null</C> for no SynRoot!.</summary>
		public object SyncRoot { get { return null; } }	

	
		/// <summary>GetEnumerator - Returns the Enumerator for this container.</summary>
		public System.Collections.IEnumerator GetEnumerator() { return _Rows.GetEnumerator(); }

		/// <summary>Gets the DataRowItem (array like) for this collection.</summary>
		public DataRow this [int i] { get { return (DataRow) _Rows[i]; } }
		
	}// DataRowCollection


	/// <summary>
	/// Serializable DataRow object; This DataRow contains a SQL recordset entry. This
	/// Serializable DataRow Mimicks the internal .NET DataRow.		
	/// </summary>
	[Serializable]
	public class DataRow : IEnumerable
	{
		// Rows.
		private object[]		_Cells;
		private DataTable		_Parent;

		// hidden default.
		internal DataRow(DataTable parent)
		{
			_Parent	= parent;
			// Cells start as null until the loader assigns them.
			_Cells	= new object[parent.ColumnNames.Count];
		}

		public IEnumerator GetEnumerator() 
		{ 
			// Yields the cell values in column order.
			return _Cells.GetEnumerator(); 
		} 

		/// <summary> 
		/// Property CELLVALUE - Gets the value for this cell indexed by column name.
		/// </summary>
		public object this[string name]
		{
			// The name is uppercased to match the stored keys. An unknown name finds no entry, and
			// the int cast then throws.
			get { return _Cells[(int) _Parent.ColumnNames[name.ToUpper()]]; }
		}

		/// <summary> 
		/// Property CELLVALUE - Gets the value for this cell indexed by column index.
		/// </summary>
		public object this[int i] 
		{
			// i is a column ordinal from 0 to column count minus 1. Anything outside that range
			// throws IndexOutOfRangeException.
			get	{ return _Cells[i]; }
			set { _Cells[i] = value; }
		}//

	}// DataRow.

}// ns
